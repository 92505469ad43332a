// Stand-in for the rest of the game that the plugin touches: input buttons (ZInput), the HUD and
// menus, messages, localization, the item database, wards, locations, crafting stations, wear,
// fireplaces, and the breakable world (trees, logs, rocks, bushes) with their drop tables.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

// The game's buttons on their default keys.
public class ZInput
{
    /// <summary>
    /// Each button has one fixed key here, and names not listed give KeyCode.None, so they never
    /// read as pressed. The game's ZInput goes through the player's rebindable bindings and gamepad
    /// input.
    /// </summary>
    static KeyCode Key(string name) => name switch
    {
        "Attack" => KeyCode.Mouse0,
        "Remove" => KeyCode.Mouse1,
        "Use" => KeyCode.E,
        "AltPlace" => KeyCode.LeftShift,
        _ => KeyCode.None
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => Input.GetKey(Key(name));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => Input.GetKeyDown(Key(name));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.GetAxis("Mouse ScrollWheel");
}

public static class Hud { public static bool Visible; public static bool IsPieceSelectionVisible() => Visible; }
public static class Menu { public static bool Visible; public static bool IsVisible() => Visible; }
public static class InventoryGui { public static bool Visible; public static bool IsVisible() => Visible; }
public static class TextInput { public static bool Visible; public static bool IsVisible() => Visible; }
public static class Console { public static bool Visible; public static bool IsVisible() => Visible; }

public class Chat : MonoBehaviour
{
    public static Chat instance { get; private set; }
    public bool Focus;
    void Awake() => instance = this;
    public bool HasFocus() => Focus;
}

// Messages shown to the player, in order; the host prints and clears them.
public static class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static readonly List<(MessageType, string)> Shown = new();
}

public class Localization
{
    public static Localization instance { get; } = new();
    public readonly Dictionary<string, string> Words = new();
    public string Localize(string text) => Words.TryGetValue(text, out string word) ? word : text;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }
    public readonly List<GameObject> m_items = new();
    void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public enum PlayerStatType { Builds }

public class Game : MonoBehaviour
{
    public static Game instance { get; private set; }
    public static int m_worldLevel;
    void Awake() => instance = this;
    /// <summary>
    /// Empty in this stub, so nothing is counted. The game records the amount in the player's
    /// statistics.
    /// </summary>
    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f) { }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; private set; }
    void Awake() => instance = this;
}

public static class Utils
{
    // "stone_floor_2x2(Clone)" -> "stone_floor_2x2".
    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (cut >= 0 ? name.Substring(0, cut) : name).Trim();
    }
}

// A ward: inside its radius only permitted players may build.
public class PrivateArea : MonoBehaviour
{
    static readonly List<PrivateArea> all = new();
    public float m_radius = 10f;
    public bool m_permitted;
    void Awake() => all.Add(this);
    void OnDestroy() => all.Remove(this);

    /// <summary>
    /// The flash and wardCheck arguments are ignored, and access comes only from each ward's
    /// m_permitted flag. In the game a ward can flash when access is refused, and permission
    /// depends on the player's own access.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck) =>
        !all.Any(a => a && !a.m_permitted && Vector3.Distance(a.transform.position, point) <= a.m_radius + radius);
}

public class Location : MonoBehaviour
{
    static readonly List<Location> all = new();
    public float m_noBuildRadius;
    void Awake() => all.Add(this);
    void OnDestroy() => all.Remove(this);
    public static bool IsInsideNoBuildLocation(Vector3 point) => all.Any(l => l && Vector3.Distance(l.transform.position, point) < l.m_noBuildRadius);
}

public class CraftingStation : MonoBehaviour
{
    static readonly List<CraftingStation> all = new();
    public string m_name = "";
    public float m_rangeBuild = 20f;
    void Awake() => all.Add(this);
    void OnDestroy() => all.Remove(this);
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        all.FirstOrDefault(s => s && s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild);
}

public class WearNTear : MonoBehaviour
{
    public void OnPlaced() { }

    // Drops the piece's materials (unless blocked) and removes it.
    public void Remove(bool blockDrop = false)
    {
        if (!blockDrop) GetComponent<Piece>()?.DropResources(null);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Fireplace : MonoBehaviour
{
    public float m_maxFuel = 10f;
}

public class EffectArea : MonoBehaviour { }
public class SpawnArea : MonoBehaviour { }

public class Skills
{
    public enum SkillType { None }
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_chop, m_pickaxe;
    }
    public DamageTypes m_damage;
    public short m_toolTier;
    public byte m_itemWorldLevel;
    public Vector3 m_point, m_dir;
    public Collider m_hitCollider;
    public Skills.SkillType m_skill;
    public void SetAttacker(Character attacker) { }
    public float GetTotalDamage() => m_damage.m_damage + m_damage.m_chop + m_damage.m_pickaxe;
}

public class DropTable
{
    public struct DropData
    {
        public GameObject m_item;
        public int m_stack;
    }
    public List<DropData> m_drops = new();

    public void Drop(Vector3 at)
    {
        foreach (DropData d in m_drops)
            if (d.m_item) UnityEngine.Object.Instantiate(d.m_item, at + Vector3.up * 0.5f, Quaternion.identity).GetComponent<ItemDrop>().m_itemData.m_stack = Math.Max(1, d.m_stack);
    }
}

public interface IDestructible
{
    void Damage(HitData hit);
}

public enum DestructibleType { None, Default, Tree, Character }

// What breaks when its health runs out: destroyed, its drops and what it leaves spawned.
public abstract class Breakable : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    /// <summary>
    /// Every hit here takes off its full total, whatever the tool tier or damage type. In the game,
    /// trees and rocks ignore hits below their minimum tool tier and apply their damage modifiers.
    /// </summary>
    public void Damage(HitData hit)
    {
        m_health -= hit.GetTotalDamage();
        if (m_health > 0f) return;
        Vector3 at = transform.position;
        Quaternion rot = transform.rotation;
        ZNetScene.instance.Destroy(gameObject);
        Drops()?.Drop(at);
        if (Leaves() is { } next) Instantiate(next, at, rot);
    }
    protected abstract DropTable Drops();
    protected virtual GameObject Leaves() => null;
}

public class TreeBase : Breakable
{
    public DropTable m_dropWhenDestroyed = new();
    public GameObject m_logPrefab;
    protected override DropTable Drops() => m_dropWhenDestroyed;
    protected override GameObject Leaves() => m_logPrefab;
}

public class TreeLog : Breakable
{
    public DropTable m_dropWhenDestroyed = new();
    public GameObject m_subLogPrefab;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { }
    protected override DropTable Drops() => m_dropWhenDestroyed;
    protected override GameObject Leaves() => m_subLogPrefab;
}

public class MineRock : Breakable
{
    public DropTable m_dropItems = new();
    protected override DropTable Drops() => m_dropItems;
}

/// <summary>
/// One health pool covers the whole rock here. The game's MineRock5 breaks in separate areas, each
/// with its own health.
/// </summary>
public class MineRock5 : Breakable
{
    public DropTable m_dropItems = new();
    protected override DropTable Drops() => m_dropItems;
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new();
}

public class Destructible : Breakable
{
    public GameObject m_spawnWhenDestroyed;
    public DestructibleType m_destructibleType = DestructibleType.Default;
    protected override DropTable Drops() => GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed;
    protected override GameObject Leaves() => m_spawnWhenDestroyed;
}
