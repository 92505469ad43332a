// The host: does the mod loader's and the game's part for the plugin. It builds the stand-in
// world, loads the plugin as the loader does, then turns a script of player input (a file named
// on the command line, or standard input) into frames, printing each message the plugin shows
// and what the inspection lines ask for. Arguments: script (or -), config folder, then the ids
// of stand-in peer plugins to load beside it (or SecondBuild for its API alone).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

static class Program
{
    /// <summary>
    /// Each frame advances the clock by this many seconds, so "wait 1s" in a script runs
    /// Mathf.RoundToInt(1 / 0.02) = 50 frames.
    /// </summary>
    const float FrameTime = 0.02f;
    /// <summary>
    /// The local player that World.Build returns. The stand, aim, face, stamina and give lines
    /// change it, and the player and ghost lines read it.
    /// </summary>
    static Player player;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    static int Main(string[] args)
    {
        // With no folder argument, the config goes to a new folder under the temp path, named with
        // a fresh GUID, and Main deletes it when the script ends. A folder named on the command
        // line is kept.
        string config = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "2ndhoe-" + Guid.NewGuid().ToString("N"));
        player = World.Build();
        // This must be set before Load, since each BaseUnityPlugin's constructor places its config
        // file under Paths.ConfigPath.
        Paths.ConfigPath = config;
        // As the loader, each plugin's log is shown (here on standard error).
        BepInEx.Logging.ManualLogSource.Out = System.Console.Error;
        if (args.Length > 2)
        {
            // Peers.dll is looked for beside the host. Only those of its plugin classes whose GUID
            // appears among the arguments from the third on are created.
            Assembly peers = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Peers.dll"));
            Load(peers, id => args.Skip(2).Contains(id));
        }
        // Peers are loaded first, so they are already in Chainloader.PluginInfos when this
        // assembly's plugin classes, every one of which is loaded, are created.
        Load(typeof(SecondHoe.Plugin).Assembly, id => true);
        Frame();
        // A missing first argument, or "-", reads the script from standard input.
        TextReader script = args.Length > 0 && args[0] != "-" ? new StreamReader(args[0]) : System.Console.In;
        try { Play(script); }
        finally { if (args.Length < 2) Directory.Delete(config, true); }
        return 0;
    }

    static void Play(TextReader script)
    {
        for (string line; (line = script.ReadLine()) != null;)
        {
            // Everything after a # is a comment. Words are split on spaces with empty ones
            // dropped, so blank and comment-only lines are skipped.
            string[] w = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            // A bad line is printed as "? line: message" and the script goes on. A missing word
            // gives IndexOutOfRangeException, an unknown key name or command gives
            // ArgumentException, and a bad number gives FormatException. Any other exception ends
            // the run.
            try { Run(w); }
            catch (Exception e) when (e is FormatException or ArgumentException or IndexOutOfRangeException)
            {
                System.Console.WriteLine($"? {line}: {e.Message}");
            }
        }
    }

    // As the loader: each plugin class of the assembly gets a GameObject of its own and joins the
    // loader's list; its config file goes in the config folder.
    static void Load(Assembly assembly, Func<string, bool> wanted)
    {
        foreach (Type type in assembly.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() is { } p && wanted(p.GUID)))
        {
            var plugin = (BaseUnityPlugin)new GameObject(type.Name).AddComponent(type);
            // Keyed by GUID, so a second class with the same GUID replaces the first entry. Member
            // later searches these entries for a plugin's instance.
            Chainloader.PluginInfos[type.GetCustomAttribute<BepInPlugin>().GUID] = new PluginInfo { Instance = plugin };
        }
    }

    /// <summary>
    /// Invariant culture, so "0.5" parses the same under any system locale.
    /// </summary>
    static float F(string s) => float.Parse(s, Inv);
    /// <summary>
    /// Case-insensitive: "leftcontrol" and "LeftControl" both give KeyCode.LeftControl. An unknown
    /// name throws ArgumentException.
    /// </summary>
    static KeyCode Key(string s) => (KeyCode)Enum.Parse(typeof(KeyCode), s, true);

    static void Frame()
    {
        Engine.Frame(FrameTime);
        // Messages the plugin showed during the frame are printed and then cleared, so each one
        // appears once, right after the frame that raised it.
        foreach ((MessageHud.MessageType type, string text) in MessageHud.Shown) System.Console.WriteLine($"[{type}] {text}");
        MessageHud.Shown.Clear();
    }

    /// <summary>
    /// The key is down for exactly one frame and up in the next, so a tap costs two frames.
    /// </summary>
    static void Tap(KeyCode key)
    {
        Input.Press(key);
        Frame();
        Input.Release(key);
        Frame();
    }

    static void Run(string[] w)
    {
        switch (w[0])
        {
            case "press": Tap(Key(w[1])); break;
            // hold and release split a tap, leaving the key down across the lines between them,
            // e.g. hold leftcontrol, click, release leftcontrol.
            case "hold": Input.Press(Key(w[1])); Frame(); break;
            case "release": Input.Release(Key(w[1])); Frame(); break;
            // One frame of scrolling by a tenth: up for "up", down for any other word.
            case "wheel": Input.Scroll(w[1] == "up" ? 0.1f : -0.1f); Frame(); break;
            case "click": Tap(KeyCode.Mouse0); break;
            case "use": Tap(KeyCode.E); break;
            case "remove": Tap(KeyCode.Mouse1); break;
            case "stand":
                // The player is put on the ground height at x, z, and World.Look is called again
                // after the move, before the frame runs.
                player.transform.position = Ground(F(w[1]), F(w[2]));
                World.Look(player, GameCamera.instance, null);
                Frame();
                break;
            case "aim":
                player.Aim = Ground(F(w[1]), F(w[2]));
                World.Look(player, GameCamera.instance, null);
                Frame();
                break;
            case "face":
                player.LookYaw = F(w[1]);
                player.FaceLookDirection();
                Frame();
                break;
            case "camera": World.Look(player, GameCamera.instance, F(w[1])); Frame(); break;
            case "wait":
                // A count ending in s is in seconds and is turned into frames (1.5s gives 75).
                // Otherwise it is a frame count.
                int frames = w[1].EndsWith("s") ? Mathf.RoundToInt(F(w[1].TrimEnd('s')) / FrameTime) : int.Parse(w[1]);
                for (int i = 0; i < frames; i++) Frame();
                break;
            case "height": Height(F(w[1]), F(w[2])); break;
            case "grid":
                // "grid x z r" prints (2r+1)² whole-metre points, row by row from z - r. For
                // example, "grid 10 20 1" prints nine lines: x 9 to 11 for each of z 19, 20 and
                // 21.
                for (float z = F(w[2]) - F(w[3]); z <= F(w[2]) + F(w[3]); z++)
                    for (float x = F(w[1]) - F(w[3]); x <= F(w[1]) + F(w[3]); x++) Height(x, z);
                break;
            // Prints the plugin's config file as last saved, with descriptions, defaults and
            // current values.
            case "config": System.Console.Write(File.ReadAllText(Path.Combine(Paths.ConfigPath, SecondHoe.Plugin.PluginGuid + ".cfg"))); break;
            case "objects": Objects(Ground(F(w[1]), F(w[2])), w.Length > 3 ? F(w[3]) : 5f); break;
            // Entries that are a newline mark row ends. For example, a, b, newline, c, newline
            // joins to "a | b | newline | c | newline", and the two Replace calls turn that into
            // "a | b / c".
            case "window": System.Console.WriteLine("window: " + string.Join(" | ", GUILayout.Drawn).Replace(" | \n | ", " / ").Replace(" | \n", "")); break;
            case "button": System.Console.WriteLine($"button {w[1]}: {ZInput.GetButton(w[1])}"); break;
            case "ghost":
                // m_placementGhost is private in Player, so it is read through Harmony's
                // FieldRefAccess. A null or destroyed ghost prints "ghost: none".
                GameObject ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost")(player);
                Vector3 g = ghost ? ghost.transform.position : Vector3.zero;
                System.Console.WriteLine(ghost ? string.Format(Inv, "ghost {0} at {1:0.00} {2:0.00} {3:0.00}", ghost.activeSelf ? "shown" : "hidden", g.x, g.y, g.z) : "ghost: none");
                break;
            case "player":
                System.Console.WriteLine(string.Format(Inv, "player stamina {0:0} crouching {1} rotation {2} stone {3}", player.m_stamina, player.Crouching,
                    player.PlaceRotation, player.GetInventory().CountItems("$item_stone")));
                break;
            case "stamina": player.m_stamina = F(w[1]); break;
            case "give":
                // "give name count" first removes every stack of that item, so the line sets the
                // amount rather than adding to it. "give stone 0" leaves none but still marks
                // stone as known.
                string token = "$item_" + w[1].ToLowerInvariant();
                player.GetInventory().RemoveItem(token, int.MaxValue);
                // RemoveItem drops stacks that reach zero, so if the held item was one of them it
                // is unequipped here.
                if (player.GetRightItem() is { } held && !player.GetInventory().ContainsItem(held)) player.UnequipItem(held);
                // Picked up, an item becomes known.
                player.m_knownMaterials.Add(token);
                if (int.Parse(w[2]) > 0)
                    player.GetInventory().AddItem(new ItemDrop.ItemData { m_shared = ObjectDB.instance.GetItemPrefab(w[1]).GetComponent<ItemDrop>().m_itemData.m_shared, m_stack = int.Parse(w[2]) });
                break;
            case "get": System.Console.WriteLine($"{w[1]}: {Member(w[1]).get()}"); break;
            case "set": Member(w[1]).set(w[2]); break;
            case "forget":
                // Only unmarks the material; items already in the inventory stay.
                player.m_knownMaterials.Remove("$item_" + w[1].ToLowerInvariant());
                break;
            case "replant":
                // Calls the static NorseSense.MassFarming.Cultivator with the player and the first
                // piece of the Cultivator's piece table, then prints the returned item's name, or
                // "none" for null.
                MethodInfo replant = AccessTools.Method(AccessTools.TypeByName("NorseSense.MassFarming"), "Cultivator");
                Piece seed = ObjectDB.instance.GetItemPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces[0].GetComponent<Piece>();
                var tool = (ItemDrop.ItemData)replant.Invoke(null, new object[] { player, seed });
                System.Console.WriteLine($"replant: {tool?.m_shared.m_name ?? "none"}");
                break;
            case "newworld":
                // Destroys the ZNet object, creates a fresh one, and then runs one frame.
                UnityEngine.Object.Destroy(ZNet.instance.gameObject);
                new GameObject("ZNet").AddComponent<ZNet>();
                Frame();
                break;
            case "preview": Preview(); break;
            case "forecast": Forecast(w[1], w[2]); break;
            case "mesh":
                (Heightmap mh, int mi) = Vertex(F(w[1]), F(w[2]));
                (float render, float collision, Color shown) = mh.Shown(mi);
                System.Console.WriteLine(string.Format(Inv, "mesh {0} {1}: render {2:0.000} collision {3:0.000} paint {4:0.00} {5:0.00} {6:0.00}", w[1], w[2], render, collision, shown.r, shown.g, shown.b));
                break;
            case "grass": System.Console.WriteLine($"grass {w[1]} {w[2]}: {ClutterSystem.instance.Grass.Contains((int.Parse(w[1]), int.Parse(w[2])))}"); break;
            // Any other first word throws ArgumentException, which Play reports before going on to
            // the next line.
            default: throw new ArgumentException("unknown line");
        }
    }

    // What the preview shows: its lines and meshes that are drawn.
    static void Preview()
    {
        // Only enabled renderers on objects whose name starts with 2ndHoe_ count. A LineRenderer
        // prints its point count; any other renderer prints its mesh's vertex count and topology.
        var drawn = GameObject.All.Where(g => g.name.StartsWith("2ndHoe_")).SelectMany(g => g.GetComponents<Renderer>()).Where(r => r.enabled)
            .Select(r => r is LineRenderer l ? $"{r.name} {l.positionCount} points" : $"{r.name} {r.GetComponent<MeshFilter>().sharedMesh.vertexCount} vertices ({r.GetComponent<MeshFilter>().sharedMesh.topology})");
        System.Console.WriteLine("preview: " + string.Join(", ", drawn));
    }

    // The drawn preview mesh's vertex nearest a point: its height and colour.
    static void Forecast(string x, string z)
    {
        string line = $"forecast {x} {z}: ";
        // Takes the first enabled renderer on an object named 2ndHoe_PreviewGrid. With none
        // enabled, the line says no preview mesh is drawn.
        Renderer grid = GameObject.All.Where(g => g.name == "2ndHoe_PreviewGrid").Select(g => g.GetComponent<Renderer>()).FirstOrDefault(r => r.enabled);
        if (!grid) { System.Console.WriteLine(line + "no preview mesh drawn"); return; }
        Mesh mesh = grid.GetComponent<MeshFilter>().sharedMesh;
        float px = F(x), pz = F(z);
        // The nearest vertex is chosen by |dx| + |dz| against the vertices' mesh coordinates.
        // OrderBy is stable, so on a tie the lowest index wins. The printed height is that vertex
        // moved into world space by the renderer's transform.
        int near = Enumerable.Range(0, mesh.vertexCount).OrderBy(i => Mathf.Abs(mesh.vertices[i].x - px) + Mathf.Abs(mesh.vertices[i].z - pz)).First();
        Color c = mesh.colorList[near];
        System.Console.WriteLine(line + string.Format(Inv, "{0:0.000} colour {1:0.00} {2:0.00} {3:0.00}", grid.transform.TransformPoint(mesh.vertices[near]).y, c.r, c.g, c.b));
    }

    // A peer's member by its full name: a static field or property, or an instance property of
    // the loaded plugin of that type.
    static (Func<object> get, Action<string> set) Member(string path)
    {
        // The path splits at its last dot, so "A.B.C" is member C of type A.B. A path with no dot
        // makes Substring throw ArgumentOutOfRangeException, which is an ArgumentException, so
        // Play reports it.
        Type type = AccessTools.TypeByName(path.Substring(0, path.LastIndexOf('.'))) ?? throw new ArgumentException("no such type loaded");
        string name = path.Substring(path.LastIndexOf('.') + 1);
        // For a plugin type, the member is read on the loaded instance of exactly that type. For
        // any other type the target stays null, so only static members can be reached.
        object target = typeof(BaseUnityPlugin).IsAssignableFrom(type)
            ? Chainloader.PluginInfos.Values.FirstOrDefault(p => p.Instance.GetType() == type)?.Instance ?? throw new ArgumentException("plugin not loaded") : null;
        // A field is tried before a property. set converts the text with the invariant culture, so
        // "set T.F 2.5" stores 2.5f into a float field F.
        if (AccessTools.Field(type, name) is { } f) return (() => f.GetValue(target), v => f.SetValue(target, Convert.ChangeType(v, f.FieldType, Inv)));
        PropertyInfo p = AccessTools.Property(type, name) ?? throw new ArgumentException("no such member");
        return (() => p.GetValue(target), v => p.SetValue(target, Convert.ChangeType(v, p.PropertyType, Inv)));
    }

    static Vector3 Ground(float x, float z) => new(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)), z);

    // The heightmap and vertex at a whole-metre point.
    static (Heightmap, int) Vertex(float x, float z)
    {
        Heightmap h = Heightmap.FindHeightmap(new Vector3(x, 0f, z));
        Vector3 o = h.transform.position;
        // Vertices form rows of m_width + 1, centred on the heightmap's position. With m_width 64
        // and the heightmap at 0, 0, the point 0, 0 is (0 + 32) * 65 + 0 + 32 = 2112.
        return (h, (Mathf.RoundToInt(z - o.z) + h.m_width / 2) * (h.m_width + 1) + Mathf.RoundToInt(x - o.x) + h.m_width / 2);
    }

    // The ground height at a whole-metre point and its paint.
    static void Height(float x, float z)
    {
        var p = new Vector3(x, 0f, z);
        (Heightmap h, int i) = Vertex(x, z);
        // The paint comes from the nearest whole-metre vertex, while the height is ZoneSystem's
        // ground height at the exact point.
        Color c = h.GetPaint(i);
        System.Console.WriteLine(string.Format(Inv, "height {0} {1}: {2:0.000} paint {3:0.00} {4:0.00} {5:0.00}", x, z, ZoneSystem.instance.GetGroundHeight(p), c.r, c.g, c.b));
    }

    static void Objects(Vector3 at, float radius)
    {
        // Lists only objects with a valid ZNetView within the radius, measured as 3D distance,
        // each with its yaw from the rotation's Euler angles and its ZDO's dump.
        foreach (GameObject go in GameObject.All.Where(g => g.GetComponent<ZNetView>() is { } v && v.IsValid() && Vector3.Distance(g.transform.position, at) <= radius))
        {
            Vector3 e = go.transform.rotation.eulerAngles;
            System.Console.WriteLine(string.Format(Inv, "object {0} at {1:0.00} {2:0.00} {3:0.00} yaw {4:0} {5}", Utils.GetPrefabName(go.name),
                go.transform.position.x, go.transform.position.y, go.transform.position.z, e.y, go.GetComponent<ZNetView>().GetZDO().Dump()));
        }
    }
}
