// Stand-in for the game's player and its building (Character, Humanoid, Player, Inventory,
// ItemDrop, Piece, PieceTable, TerrainOp, EffectList): the local player places the selected piece
// where its placement ray hits, checking and charging materials and stamina, as the game does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Sprite : UnityEngine.Object { }

public class ZSyncAnimation : MonoBehaviour
{
    /// <summary>
    /// Does nothing in this stub, whereas the game passes the trigger on to the character's
    /// animator.
    /// </summary>
    public void SetTrigger(string name) { }
}

public class Character : MonoBehaviour
{
    ZSyncAnimation m_zanim;
    void Awake() => m_zanim = GetComponent<ZSyncAnimation>();
}

public class Humanoid : Character
{
    ItemDrop.ItemData m_rightItem;
    protected readonly Inventory m_inventory = new();
    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        m_rightItem = item;
        OnEquip(item);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || m_rightItem != item) return;
        m_rightItem = null;
        OnEquip(null);
    }

    protected virtual void OnEquip(ItemDrop.ItemData item) { }
}

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public static Player m_localPlayer;
    int m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    PieceTable m_buildPieces;
    GameObject m_placementGhost;
    Piece selected;
    public float m_stamina = 100f;
    public float m_buildStamina = 10f;
    public readonly HashSet<string> m_knownMaterials = new();
    // Where the player aims (x, z) and looks; set by the host.
    public Vector3? Aim;
    public float LookYaw;
    public int PlaceRotation;
    public bool Crouching;

    void Awake() => m_localPlayer = this;

    protected override void OnEquip(ItemDrop.ItemData item)
    {
        m_buildPieces = item?.m_shared.m_buildPieces;
        if (m_placementGhost) Destroy(m_placementGhost);
        m_placementGhost = null;
        selected = null;
        if (m_buildPieces && m_buildPieces.m_pieces.FirstOrDefault() is { } first) SetSelectedPiece(first.GetComponent<Piece>());
    }

    void Update()
    {
        SetControls(Vector3.zero, ZInput.GetButton("Attack"), Input.GetKey(KeyCode.LeftControl));
        UpdatePlacement(true, Time.deltaTime);
        if (ZInput.GetButtonDown("Use") && Hovering() is { } go) Interact(go, false, false);
    }

    // The piece nearest the aimed point, within a metre and a half.
    GameObject Hovering()
    {
        if (Aim is not { } aim) return null;
        var pieces = new List<Piece>();
        Piece.GetAllPiecesInRadius(aim, 1.5f, pieces);
        return pieces.OrderBy(p => Vector3.Distance(p.transform.position, aim)).FirstOrDefault()?.gameObject;
    }

    public bool InPlaceMode() => m_buildPieces;
    public bool IsOnGround() => !ZoneSystem.instance || Math.Abs(transform.position.y - ZoneSystem.instance.GetGroundHeight(transform.position)) < 0.2f;
    /// <summary>
    /// Fixed values in this stub: never dead, never attacking, and player id 1. The game reports
    /// the character's real state and the profile's id.
    /// </summary>
    public bool IsDead() => false;
    public bool InAttack() => false;
    public long GetPlayerID() => 1L;
    // A piece's recipe is known once each of its materials is.
    public bool IsRecipeKnown(string name) => ZNetScene.instance.m_prefabs.Select(p => p.GetComponent<Piece>())
        .Any(p => p && p.m_name == name && p.m_resources.All(r => IsMaterialKnown(r.m_resItem.m_itemData.m_shared.m_name)));
    public bool IsMaterialKnown(string name) => m_knownMaterials.Contains(name);
    public Vector3 GetLookDir() => Quaternion.Euler(0f, LookYaw, 0f) * Vector3.forward;
    public void FaceLookDirection() => transform.rotation = Quaternion.Euler(0f, LookYaw, 0f);
    public Piece GetSelectedPiece() => selected;

    public bool SetSelectedPiece(Piece piece)
    {
        if (!m_buildPieces || !piece || !m_buildPieces.GetPieceIndex(piece, out _, out _)) return false;
        selected = piece;
        if (m_placementGhost) Destroy(m_placementGhost);
        m_placementGhost = new GameObject(piece.name + " ghost");
        return true;
    }

    /// <summary>
    /// Records the message for the host to print instead of showing it on screen as the game's
    /// MessageHud does.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => MessageHud.Shown.Add((type, msg));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool crouch) => Crouching = crouch;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode() || !selected) return;
        float scroll = ZInput.GetMouseScrollWheel();
        if (scroll != 0f) PlaceRotation += scroll > 0f ? 1 : -1;
        bool hit = PieceRayTest(out Vector3 point, out _, out _, out _, out _, false);
        Quaternion rot = Quaternion.Euler(0f, 22.5f * PlaceRotation, 0f);
        if (m_placementGhost)
        {
            m_placementGhost.SetActive(hit);
            if (hit) m_placementGhost.transform.SetPositionAndRotation(point, rot);
        }
        if (!takeInput || !hit || !ZInput.GetButtonDown("Attack") || Hud.IsPieceSelectionVisible()) return;
        if (!HaveRequirements(selected, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        if (!HaveStamina(GetBuildStamina()))
        {
            Message(MessageHud.MessageType.Center, "$msg_nostamina");
            return;
        }
        PlacePiece(selected, point, rot);
        ConsumeResources(selected.m_resources, 0);
        m_stamina -= GetBuildStamina();
    }

    // The ray from the eye to the aimed point: the first collider on the mask's layers above
    // the ground there, else the ground.
    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        point = normal = Vector3.zero;
        piece = null;
        heightmap = null;
        waterSurface = null;
        if (Aim is not { } aim || !(heightmap = Heightmap.FindHeightmap(aim)) || !heightmap.GetWorldHeight(aim, out float ground)) return false;
        point = new Vector3(aim.x, ground, aim.z);
        normal = Vector3.up;
        foreach (GameObject go in GameObject.All)
        {
            if (!go.activeSelf || (m_placeRayMask & 1 << go.layer) == 0) continue;
            foreach (Collider c in go.GetComponents<Collider>())
            {
                Bounds b = c.bounds;
                if (c.enabled && !c.isTrigger && b.max.y > point.y && Math.Abs(aim.x - b.center.x) <= b.extents.x && Math.Abs(aim.z - b.center.z) <= b.extents.z)
                {
                    point.y = b.max.y;
                    piece = c.GetComponentInParent<Piece>();
                    heightmap = null;
                }
            }
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        if (piece.GetComponent<TerrainOp>() is { } op)
            op.Apply(pos);
        else
        {
            GameObject go = Instantiate(piece.gameObject, pos, rot);
            go.GetComponent<Piece>().SetCreator(GetPlayerID(), "");
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode) =>
        piece.m_resources.All(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount)
        && (!piece.m_craftingStation || CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel)
    {
        foreach (Piece.Requirement r in requirements) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBuildStamina() => m_buildStamina;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveStamina(float amount = 0f) => m_stamina >= amount;

    /// <summary>
    /// Does nothing and always returns true here, whereas the game calls the target's Interactable.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(GameObject go, bool hold, bool alt) => true;
}

public class Inventory
{
    public readonly List<ItemDrop.ItemData> m_inventory = new();
    /// <summary>
    /// Appends the item as a new entry with no stacking and no size limit, unlike the game's
    /// inventory, which merges stacks into a fixed grid.
    /// </summary>
    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAllPieceTables(List<PieceTable> tables)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_buildPieces && !tables.Contains(item.m_shared.m_buildPieces)) tables.Add(item.m_shared.m_buildPieces);
    }
}

public class Attack
{
    public string m_attackAnimation = "swing_hoe";
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
            public float m_maxDurability = 100f;
            public PieceTable m_buildPieces;
            public Attack m_attack = new();
        }
        public SharedData m_shared = new();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability = 100f;
        public Dictionary<string, string> m_customData = new();
    }

    public ItemData m_itemData = new();

    internal override Component CloneFor(GameObject owner)
    {
        var c = (ItemDrop)base.CloneFor(owner);
        c.m_itemData = new ItemData { m_shared = m_itemData.m_shared, m_dropPrefab = m_itemData.m_dropPrefab, m_stack = m_itemData.m_stack, m_durability = m_itemData.m_durability };
        return c;
    }

    // A new drop records when it spawned.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        ZDO zdo = GetComponent<ZNetView>()?.GetZDO();
        if (zdo != null && zdo.GetLong(ZDOVars.s_spawnTime, 0L) == 0L && ZNet.instance) zdo.Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
    }
}

public class EffectList
{
    /// <summary>
    /// Spawns nothing and returns an empty array here, whereas the game instantiates each effect
    /// prefab.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f) => new GameObject[0];
}

// A terrain-changing piece: placing it levels or raises the ground under it, or resets it.
public class TerrainOp : MonoBehaviour
{
    public EffectList m_onPlacedEffect = new();
    public float m_radius = 2f;
    public float m_raise;
    public bool m_level, m_reset;
    public Color? m_paint;

    internal void Apply(Vector3 pos)
    {
        Heightmap h = Heightmap.FindHeightmap(pos);
        if (!h) return;
        TerrainComp comp = h.GetAndCreateTerrainCompiler();
        comp.Operate(h, pos, this);
        h.Regenerate();
    }
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, Furniture }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    static readonly List<Piece> all = new();
    public string m_name = "";
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new();
    long m_creator;

    void Awake() => all.Add(this);
    void OnDestroy() => all.Remove(this);

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces) =>
        pieces.AddRange(all.Where(x => x && Vector3.Distance(x.transform.position, p) < radius));

    public bool IsPlacedByPlayer() => m_creator != 0L;

    public void SetCreator(long uid, string platformUserID)
    {
        m_creator = uid;
        GetComponent<ZNetView>()?.GetZDO()?.Set("creator", uid);
    }

    // Drops what the piece cost as items where it stands.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources(HitData hitData = null)
    {
        foreach (Requirement r in m_resources)
        {
            ItemDrop drop = Instantiate(r.m_resItem, transform.position + Vector3.up * 0.5f, Quaternion.identity);
            drop.m_itemData.m_stack = r.m_amount;
        }
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();

    public bool GetPieceIndex(Piece p, out Vector2Int index, out Piece.PieceCategory category)
    {
        int i = m_pieces.IndexOf(p.gameObject);
        index = new Vector2Int(i % 13, i / 13);
        category = Piece.PieceCategory.Misc;
        return i >= 0;
    }
}
