// The stand-in world, the game's part: terrain tiles with a flat part, a hill and a slope across,
// the game's managers, the item database, the local player with the hoe out, and what the jobs
// need around them (a ward, a piece to aim through). Built by the host before the plugin loads.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Build has to create the managers before anything else, because Item adds every item to
/// ObjectDB.instance and ZNetScene.instance. The terrain tiles and every placed object take their
/// heights from Ground. The tests call Ground too, to predict the height of terrain the plugin left
/// alone: on the flat near the start it is 30, at z 36 it is 31.28, and at z 100 it is 60. Look
/// aims the camera from 1.7 m above the player's feet.
/// </summary>
public static class World
{
    public const float Base = 30f;
    public static readonly Vector3 WardAt = new(-100f, 0f, -100f);
    public static readonly Vector3 WallAt = new(20f, 0f, -20f);
    public static readonly Vector3 WoodAt = new(40f, 0f, -40f);

    // Flat around the start; a hill rising along +z from z 20 (past 20 degrees beyond z 56);
    // west of x -40 the ground falls away across.
    public static float Ground(float x, float z)
    {
        float h = Base;
        if (z > 20f) h += z < 80f ? 0.005f * (z - 20f) * (z - 20f) : 18f + 0.6f * (z - 80f);
        if (x < -40f) h += 0.25f * (x + 40f);
        return h;
    }

    static GameObject Prefab(string name, int layer = 0) => new(name, true) { layer = layer };

    static T Manager<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

    static ItemDrop Item(string prefab, string token, string word)
    {
        GameObject go = Prefab(prefab, LayerMask.NameToLayer("item"));
        go.AddComponent<ZNetView>();
        go.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        ItemDrop item = go.AddComponent<ItemDrop>();
        item.m_itemData.m_shared.m_name = token;
        item.m_itemData.m_dropPrefab = go;
        Localization.instance.Words[token] = word;
        ObjectDB.instance.m_items.Add(go);
        ZNetScene.instance.m_prefabs.Add(go);
        return item;
    }

    static GameObject TerrainPiece(string name, TerrainOp op, params Piece.Requirement[] cost)
    {
        GameObject go = Prefab(name);
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = "$piece_" + name;
        piece.m_resources = cost;
        TerrainOp added = go.AddComponent<TerrainOp>();
        (added.m_raise, added.m_level, added.m_reset, added.m_paint) = (op.m_raise, op.m_level, op.m_reset, op.m_paint);
        return go;
    }

    public static Player Build()
    {
        Manager<ZNet>("ZNet");
        Manager<ZNetScene>("ZNetScene");
        Manager<ZoneSystem>("ZoneSystem");
        Manager<ClutterSystem>("ClutterSystem");
        Manager<ObjectDB>("ObjectDB");
        Manager<Game>("Game");
        Manager<Chat>("Chat");

        for (int tx = -2; tx <= 2; tx++)
            for (int tz = -2; tz <= 2; tz++)
            {
                var tile = new GameObject($"Terrain {tx},{tz}");
                tile.layer = LayerMask.NameToLayer("terrain");
                tile.transform.position = new Vector3(tx * 64f, 0f, tz * 64f);
                tile.AddComponent<Heightmap>().Build(Ground);
            }
        ClutterSystem.instance.ResetGrass(Vector3.zero, 40f);

        ItemDrop stone = Item("Stone", "$item_stone", "Stone");
        ItemDrop wood = Item("Wood", "$item_wood", "Wood");
        GameObject hoeTable = Prefab("_HoePieceTable");
        PieceTable table = hoeTable.AddComponent<PieceTable>();
        Color dirt = Heightmap.m_paintMaskDirt;
        table.m_pieces.AddRange(new List<GameObject>
        {
            TerrainPiece("mud_road_v2", new TerrainOp { m_level = true, m_paint = dirt }),
            TerrainPiece("raise_v2", new TerrainOp { m_raise = 0.5f }, new Piece.Requirement { m_resItem = stone, m_amount = 2 }),
            TerrainPiece("path_v2", new TerrainOp { m_paint = dirt }),
            TerrainPiece("paved_road_v2", new TerrainOp { m_level = true, m_paint = Heightmap.m_paintMaskPaved }, new Piece.Requirement { m_resItem = stone, m_amount = 2 }),
            TerrainPiece("remove_terrain_modifications", new TerrainOp { m_reset = true }),
        });
        ItemDrop hoe = Item("Hoe", "$item_hoe", "Hoe");
        hoe.m_itemData.m_shared.m_buildPieces = table;
        ItemDrop cultivator = Item("Cultivator", "$item_cultivator", "Cultivator");
        cultivator.m_itemData.m_shared.m_buildPieces = Prefab("_CultivatorPieceTable").AddComponent<PieceTable>();
        Piece seed = Prefab("sapling_carrot").AddComponent<Piece>();
        seed.m_name = "$piece_sapling_carrot";
        cultivator.m_itemData.m_shared.m_buildPieces.m_pieces.Add(seed.gameObject);

        // A ward the player has no access to, and a wall piece standing on the flat.
        GameObject ward = new("guard_stone") { layer = LayerMask.NameToLayer("piece") };
        ward.transform.position = WardAt + Vector3.up * Ground(WardAt.x, WardAt.z);
        ward.AddComponent<ZNetView>();
        ward.AddComponent<Piece>().SetCreator(2L, "");
        ward.AddComponent<PrivateArea>();
        GameObject wall = new("wood_wall_roof") { layer = LayerMask.NameToLayer("piece") };
        wall.transform.position = WallAt + Vector3.up * (Ground(WallAt.x, WallAt.z) + 1f);
        wall.AddComponent<ZNetView>();
        wall.AddComponent<BoxCollider>().size = new Vector3(4f, 2f, 4f);
        wall.AddComponent<Piece>().SetCreator(1L, "");

        Wood(stone.gameObject, wood.gameObject);
        foreach ((string name, Vector3 size, ItemDrop cost) in new[]
        {
            ("wood_beam", new Vector3(2f, 0.25f, 0.25f), wood), ("wood_beam_1", new Vector3(1f, 0.25f, 0.25f), wood),
            ("wood_wall_log_4x0.5", new Vector3(4f, 0.5f, 0.5f), wood), ("wood_wall_log", new Vector3(2f, 0.5f, 0.5f), wood),
            ("ashwood_beam_2m", new Vector3(2f, 0.25f, 0.25f), wood), ("ashwood_beam_1m", new Vector3(1f, 0.25f, 0.25f), wood),
            ("stave_beam_4m", new Vector3(4f, 0.3f, 0.3f), wood), ("stave_beam_2m", new Vector3(2f, 0.3f, 0.3f), wood),
            ("stone_fence", new Vector3(2f, 1f, 0.5f), stone), ("stone_wall_1x1", new Vector3(1f, 1f, 1f), stone),
            ("stone_floor_2x2", new Vector3(2f, 0.5f, 2f), stone), ("blackmarble_2x2x1", new Vector3(2f, 1f, 2f), stone),
            ("blackmarble_floor", new Vector3(2f, 0.1f, 2f), stone), ("blackmarble_2x1x1", new Vector3(2f, 1f, 1f), stone),
            ("blackmarble_1x1", new Vector3(1f, 1f, 1f), stone), ("Piece_grausten_floor_4x4", new Vector3(4f, 0.2f, 4f), stone),
            ("Piece_grausten_floor_2x2", new Vector3(2f, 0.2f, 2f), stone), ("Piece_grausten_floor_1x1", new Vector3(1f, 0.2f, 1f), stone),
        })
            ZNetScene.instance.m_prefabs.Add(Building(name, size, cost));
        GameObject torch = Building("piece_groundtorch_wood", new Vector3(0.2f, 1.5f, 0.2f), wood);
        torch.AddComponent<Fireplace>().m_maxFuel = 4f;
        GameObject area = Prefab("FireWarmth");
        area.AddComponent<EffectArea>();
        area.transform.SetParent(torch.transform, false);
        ZNetScene.instance.m_prefabs.Add(torch);

        var camera = Manager<GameCamera>("GameCamera");
        GameObject body = new("Player") { layer = LayerMask.NameToLayer("character") };
        body.transform.position = new Vector3(0f, Ground(0f, 0f), 0f);
        body.AddComponent<ZNetView>();
        body.AddComponent<ZSyncAnimation>();
        Player player = body.AddComponent<Player>();
        foreach (ItemDrop item in new[] { hoe, stone, wood })
        {
            var data = new ItemDrop.ItemData { m_shared = item.m_itemData.m_shared, m_dropPrefab = item.gameObject, m_stack = item == hoe ? 1 : 50 };
            player.GetInventory().AddItem(data);
            player.m_knownMaterials.Add(item.m_itemData.m_shared.m_name);
        }
        player.EquipItem(player.GetInventory().m_inventory[0]);
        Look(player, camera, null);
        return player;
    }

    // A networked object with a box collider, standing on the ground (a prefab when at is null).
    static GameObject Thing(string name, string layer, Vector3? at, Vector3 size)
    {
        GameObject go = at is { } p ? new GameObject(name) : Prefab(name);
        go.layer = LayerMask.NameToLayer(layer);
        if (at is { } q) go.transform.position = q + Vector3.up * Ground(q.x, q.z);
        go.AddComponent<ZNetView>();
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y * 0.5f, 0f);
        return go;
    }

    // A building piece of the given size (blank mesh as its art), costing one of an item a
    // square metre of footprint.
    static GameObject Building(string name, Vector3 size, ItemDrop cost)
    {
        GameObject go = Thing(name, "piece", null, size);
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = "$piece_" + name;
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = cost, m_amount = Mathf.Max(1, Mathf.RoundToInt(size.x * size.z)) } };
        go.AddComponent<WearNTear>();
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(new Vector3(0f, size.y * 0.5f, 0f), size) };
        go.AddComponent<MeshRenderer>();
        return go;
    }

    static DropTable Drops(GameObject item, int stack) => new() { m_drops = { new DropTable.DropData { m_item = item, m_stack = stack } } };

    // A patch of things to clear around WoodAt: a tree (whose log is a prefab), rocks, a bush,
    // a creature spawner and a player-built floor; a second tree stands outside.
    static void Wood(GameObject stone, GameObject wood)
    {
        GameObject log = Thing("beech_log", "Default", null, new Vector3(0.6f, 0.6f, 3f));
        log.AddComponent<TreeLog>().m_dropWhenDestroyed = Drops(wood, 3);
        ZNetScene.instance.m_prefabs.Add(log);
        foreach (Vector3 at in new[] { WoodAt, WoodAt + new Vector3(0f, 0f, -15f) })
        {
            TreeBase tree = Thing("Beech1", "static_solid", at, new Vector3(1f, 8f, 1f)).AddComponent<TreeBase>();
            tree.m_dropWhenDestroyed = Drops(wood, 2);
            tree.m_logPrefab = log;
        }
        Thing("rock4_forest", "static_solid", WoodAt + new Vector3(1f, 0f, -1.5f), new Vector3(1f, 1f, 1f)).AddComponent<MineRock5>().m_dropItems = Drops(stone, 3);
        Thing("Rock_3", "static_solid", WoodAt + new Vector3(-1f, 0f, 1.5f), new Vector3(1f, 1f, 1f)).AddComponent<MineRock>().m_dropItems = Drops(stone, 2);
        GameObject bush = Thing("Bush01", "Default", WoodAt + new Vector3(0.5f, 0f, 2f), new Vector3(1f, 1f, 1f));
        bush.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed = Drops(wood, 1);
        bush.AddComponent<Destructible>();
        GameObject spawner = Thing("Spawner_Greydwarf", "Default", WoodAt + new Vector3(-1f, 0f, -2f), new Vector3(1f, 1f, 1f));
        spawner.AddComponent<SpawnArea>();
        spawner.AddComponent<Destructible>();
        Piece floor = Thing("wood_floor", "piece", WoodAt + new Vector3(1f, 0f, 1f), new Vector3(2f, 0.2f, 2f)).AddComponent<Piece>();
        floor.gameObject.AddComponent<WearNTear>();
        floor.m_resources = new[] { new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 2 } };
        floor.SetCreator(1L, "");
    }

    // The camera at the player's eye, turned toward the aimed point (or along a yaw).
    public static void Look(Player player, GameCamera camera, float? yaw)
    {
        Vector3 eye = player.transform.position + Vector3.up * 1.7f;
        Vector3 dir = yaw is { } y ? Quaternion.Euler(0f, y, 0f) * Vector3.forward : player.Aim is { } aim ? aim - eye : player.GetLookDir();
        camera.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(dir));
    }
}
