/*
 * Clears breakable objects inside a shape by hitting each one once with overwhelming damage. Run
 * collects targets through Targets, hits them and queues two later rescans of the same shape.
 * Felled trees and logs leave sites, and the TreeLog Awake patch queues logs that appear near a
 * site for a delayed hit of their own. With drops off, RememberDrops notes which item prefabs
 * those objects can drop. The ItemDrop Awake patch then queues matching fresh drops near an area
 * or site. Tick must run regularly: it expires the lists, destroys queued drops and fires due
 * rescans and log hits.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SecondHoe;

// Trees, rocks and other destructibles inside the shape are hit once with overwhelming damage; the shape is scanned again a little later, and logs that appear near a felled tree get a hit of their own.
// With drops off, whatever those objects would drop is removed when it spawns close to the area or a felled tree.

internal static class Clearing
{
  /// <summary>
  /// Seconds since a drop's recorded spawn time after which it is left alone.
  /// </summary>
  private const float DropAge = 10f;
  /// <summary>
  /// How far outside a no-drop shape, by Shape.Outside's value, a drop may land and still be
  /// removed.
  /// </summary>
  private const float DropMargin = 3f;
  /// <summary>
  /// Radius around a felled tree or log within which drops are removed.
  /// </summary>
  private const float DropSiteReach = 10f;
  /// <summary>
  /// Radius around a recent site within which a newly awakened log is queued for its own hit.
  /// </summary>
  private const float LogReach = 30f;
  /// <summary>
  /// Seconds that sites, no-drop areas and remembered item names stay in effect.
  /// </summary>
  private const float SiteMemory = 12f;
  private const float LogDelay = 0.6f;

  /// <summary>
  /// Zero means not yet built; Targets fills it on first use with every layer except the listed
  /// ones.
  /// </summary>
  private static int mask;

  private static readonly List<(Shape shape, float until)> NoDropAreas = new();
  private static readonly List<(Vector3 pos, float until)> NoDropSites = new();
  private static readonly List<ItemDrop> DropsToRemove = new();
  private static readonly Dictionary<string, float> NoDropItems = new();
  /// <summary>
  /// Seconds after a Run at which the same shape is scanned again, catching objects that appear
  /// after the first hits.
  /// </summary>
  private static readonly float[] Rescans = [1.2f, 3f];
  /// <summary>
  /// Shared overlap buffer; beyond 2048 colliders the extra ones are not returned by the query.
  /// </summary>
  private static readonly Collider[] Hits = new Collider[2048];
  private static readonly List<(Shape shape, float due, bool noDrops)> Pending = new();
  private static readonly List<(TreeLog log, float due, bool noDrops)> Logs = new();
  private static readonly List<(Vector3 pos, float time, bool noDrops)> Sites = new();

  /// <summary>
  /// Walks from an object to the prefabs it leaves behind, e.g. tree at depth 0, its log at 1, a
  /// sub-log at 2. Depth above 4 stops the walk, so prefabs that lead back to each other can't loop
  /// forever.
  /// </summary>
  private static void RememberDrops(GameObject go, int depth = 0)
  {
    if (!go || depth > 4) return;
    if (go.TryGetComponent<TreeBase>(out var tree))
    {
      Table(tree.m_dropWhenDestroyed);
      RememberDrops(tree.m_logPrefab, depth + 1);
    }
    if (go.TryGetComponent<TreeLog>(out var log))
    {
      Table(log.m_dropWhenDestroyed);
      RememberDrops(log.m_subLogPrefab, depth + 1);
    }
    if (go.TryGetComponent<MineRock>(out var rock)) Table(rock.m_dropItems);
    if (go.TryGetComponent<MineRock5>(out var rock5)) Table(rock5.m_dropItems);
    if (go.TryGetComponent<DropOnDestroyed>(out var dropper)) Table(dropper.m_dropWhenDestroyed);
    if (go.TryGetComponent<Destructible>(out var destructible)) RememberDrops(destructible.m_spawnWhenDestroyed, depth + 1);

    void Table(DropTable table)
    {
      if (table?.m_drops == null) return;
      foreach (var drop in table.m_drops)
        if (drop.m_item) NoDropItems[Utils.GetPrefabName(drop.m_item.name)] = Time.time + SiteMemory;
    }
  }

  internal static void Run(Player player, Shape shape, bool noDrops, bool schedule = true)
  {
    // The area and remembered names are in place before any hit, so drops spawned during a hit
    // already find them.
    if (noDrops) NoDropAreas.Add((shape, Time.time + SiteMemory));
    foreach (var (target, col) in Targets(shape))
    {
      if (noDrops) RememberDrops(target.gameObject);
      Hit((IDestructible)target, col, player, shape.Forward);
      if (target is TreeBase || target is TreeLog) Site(target.transform.position, noDrops);
    }
    if (schedule)
      foreach (var delay in Rescans) Pending.Add((shape, Time.time + delay, noDrops));
  }

  internal static List<(Component target, Collider collider)> Targets(Shape shape)
  {
    var found = new List<(Component target, Collider collider)>();
    if (mask == 0)
      mask = ~LayerMask.GetMask("terrain", "character", "character_net", "character_ghost", "character_noenv", "item", "UI", "Water", "viewblock", "pathblocker", "blocker", "vehicle");
    var center = new Vector3(shape.Center.x, shape.AnchorY, shape.Center.z);
    // The box reaches 40 units above and below AnchorY and is turned to face the shape's Forward.
    var half = new Vector3(shape.HalfWidth, 40f, shape.HalfLength);
    var count = Physics.OverlapBoxNonAlloc(center, half, Hits, Quaternion.LookRotation(shape.Forward), mask, QueryTriggerInteraction.Collide);
    var seen = new HashSet<int>();
    for (var i = 0; i < count; i++)
    {
      var col = Hits[i];
      // Player-built pieces, characters, spawn areas and item drops are never targets.
      if (!col || Built(col) || col.GetComponentInParent<Character>() || col.GetComponentInParent<SpawnArea>() || col.GetComponentInParent<ItemDrop>()) continue;
      // The first component found in this order wins, so an object that is both a rock and a
      // Destructible is treated as a rock.
      Component target = col.GetComponentInParent<MineRock5>();
      target ??= col.GetComponentInParent<MineRock>();
      target ??= col.GetComponentInParent<TreeBase>();
      target ??= col.GetComponentInParent<TreeLog>();
      target ??= col.GetComponentInParent<Destructible>();
      if (!target) continue;
      if (target is Destructible destructible && destructible.m_destructibleType == DestructibleType.Character) continue;
      var rock = target is MineRock5 || target is MineRock;
      // Trigger colliders count only for rocks; for the other kinds they are skipped.
      if (!rock && col.isTrigger) continue;
      // Rocks are deduplicated per collider, so each of their colliders is hit on its own; any
      // other target appears once however many colliders it has.
      if (!seen.Add(rock ? col.GetInstanceID() : target.GetInstanceID())) continue;
      // For circles, the collider is kept only if its bounds point closest to the centre column
      // lies inside the shape.
      if (shape.Circle && shape.Outside(col.bounds.ClosestPoint(new Vector3(center.x, col.bounds.center.y, center.z))) > 0f) continue;
      // For a field, a collider may stick out by up to its larger horizontal half-extent, e.g.
      // extents 2 and 1 allow its centre 2 units outside.
      if (shape.Field != null && shape.Outside(col.bounds.center) > Mathf.Max(col.bounds.extents.x, col.bounds.extents.z)) continue;
      var view = target.GetComponent<ZNetView>();
      if (view && view.IsValid()) found.Add((target, col));
    }
    return found;
  }

  private static void Site(Vector3 pos, bool noDrops)
  {
    Sites.Add((pos, Time.time, noDrops));
    if (noDrops) NoDropSites.Add((pos, Time.time + SiteMemory));
  }

  private static bool Built(Collider col)
  {
    var piece = col.GetComponentInParent<Piece>();
    return piece && piece.IsPlacedByPlayer();
  }

  private static void Hit(IDestructible target, Collider col, Player player, Vector3 dir)
  {
    var hit = new HitData();
    hit.m_damage.m_chop = 1e6f;
    hit.m_damage.m_pickaxe = 1e6f;
    hit.m_damage.m_damage = 1e6f;
    hit.m_toolTier = 100;
    hit.m_itemWorldLevel = (byte)Game.m_worldLevel;
    // Without a collider the hit lands at the target's own position.
    hit.m_point = col ? col.bounds.center : ((Component)target).transform.position;
    hit.m_dir = dir;
    hit.m_hitCollider = col;
    hit.m_skill = Skills.SkillType.None;
    hit.SetAttacker(player);
    target.Damage(hit);
  }

  internal static void Tick()
  {
    // Expiry runs first, so the drop and log handling below only sees current entries.
    if (Sites.Count > 0) Sites.RemoveAll(s => Time.time - s.time > SiteMemory);
    if (NoDropAreas.Count > 0) NoDropAreas.RemoveAll(a => Time.time > a.until);
    if (NoDropSites.Count > 0) NoDropSites.RemoveAll(s => Time.time > s.until);
    // Backwards loops keep RemoveAt from skipping entries; anything added during a loop lands at
    // the end and waits for a later tick.
    for (var i = DropsToRemove.Count - 1; i >= 0; i--)
    {
      var drop = DropsToRemove[i];
      DropsToRemove.RemoveAt(i);
      var view = drop ? drop.GetComponent<ZNetView>() : null;
      if (view && view.IsValid() && ZNetScene.instance)
      {
        // Ownership is claimed before destroying through ZNetScene.
        view.ClaimOwnership();
        ZNetScene.instance.Destroy(drop.gameObject);
      }
    }
    var player = Player.m_localPlayer;
    for (var i = Pending.Count - 1; i >= 0; i--)
    {
      if (Time.time < Pending[i].due) continue;
      var (shape, _, noDrops) = Pending[i];
      Pending.RemoveAt(i);
      if (player) Run(player, shape, noDrops, false);
    }
    for (var i = Logs.Count - 1; i >= 0; i--)
    {
      if (Time.time < Logs[i].due) continue;
      var (log, _, noDrops) = Logs[i];
      Logs.RemoveAt(i);
      // A log that was already destroyed or whose network view is gone is dropped without a hit.
      if (!player || !log) continue;
      var view = log.GetComponent<ZNetView>();
      if (!view || !view.IsValid()) continue;
      // Each hit log becomes a site of its own, so the pieces it splits into are caught too.
      Site(log.transform.position, noDrops);
      if (noDrops) RememberDrops(log.gameObject);
      Hit(log, log.GetComponentInChildren<Collider>(), player, Vector3.down);
    }
  }

  [HarmonyPatch(typeof(TreeLog), "Awake")]
  private static class LogAwake
  {
    private static void Postfix(TreeLog __instance)
    {
      // Only the first recent site within LogReach queues the log, so it is never queued twice,
      // and it takes that site's drops setting.
      if (Sites.Count == 0) return;
      var pos = __instance.transform.position;
      foreach (var (site, time, noDrops) in Sites)
      {
        if (Time.time - time > SiteMemory) continue;
        if ((site - pos).sqrMagnitude > LogReach * LogReach) continue;
        Logs.Add((__instance, Time.time + LogDelay, noDrops));
        return;
      }
    }
  }

  [HarmonyPatch(typeof(ItemDrop), "Awake")]
  private static class DropAwake
  {
    private static void Postfix(ItemDrop __instance)
    {
      if (NoDropAreas.Count == 0 && NoDropSites.Count == 0) return;
      // Only item prefabs remembered by RememberDrops and not yet expired are considered.
      if (!NoDropItems.TryGetValue(Utils.GetPrefabName(__instance.gameObject.name), out var until) || Time.time > until) return;
      var view = __instance.GetComponent<ZNetView>();
      if (!view || !view.IsValid() || !ZNet.instance) return;
      var spawned = view.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L);
      // A spawn time of 0 counts as fresh; otherwise the stored ticks become a DateTime and a drop
      // older than DropAge seconds is kept.
      if (spawned != 0L && (ZNet.instance.GetTime() - new System.DateTime(spawned)).TotalSeconds > DropAge) return;
      var pos = __instance.transform.position;
      var inside = false;
      foreach (var (shape, areaUntil) in NoDropAreas)
      {
        if (Time.time <= areaUntil && shape.Outside(pos) <= DropMargin)
        {
          inside = true;
          break;
        }
      }
      if (!inside)
      {
        foreach (var (site, siteUntil) in NoDropSites)
        {
          if (Time.time <= siteUntil && (site - pos).sqrMagnitude <= DropSiteReach * DropSiteReach)
          {
            inside = true;
            break;
          }
        }
      }
      // Removal is deferred to Tick instead of destroying the drop inside its own Awake.
      if (inside) DropsToRemove.Add(__instance);
    }
  }
}
