/*
 * Freezes the hoe's aimed area so the player can walk around while it stays put. A Harmony postfix
 * on the player's ray test records the local player's live results each frame. Key copies the
 * latest records into a frozen set and stores the ghost position, facing, feet and tool. From then
 * on the postfix answers every ray test with the frozen values. Tick must run regularly so the
 * lock is dropped once its conditions fail. BuildGuard separately refuses to equip a hoe while the
 * other build add-on reports it is building.
 */
using HarmonyLib;
using UnityEngine;

namespace SecondHoe;

// A key freezes the area you were aiming at, so it stays put while you move around; left click applies it.

internal static class AreaLock
{
  internal static bool Locked { get; private set; }

  private const float MaxDistance = 50f;

  /// <summary>
  /// Whatever Shape.Tool returned at lock time; Tick releases as soon as it returns something
  /// different.
  /// </summary>
  private static Tool lockedTool;

  internal static Vector3 Center;
  internal static Vector3 Forward;
  internal static Vector3 Feet;
  /// <summary>
  /// Ground height under the feet at lock time, so a lock taken mid-jump still refers to the
  /// ground.
  /// </summary>
  internal static float FeetY;

  private sealed class Hit
  {
    internal bool hit;
    internal Vector3 point;
    internal Vector3 normal;
    internal Piece piece;
    internal Heightmap heightmap;
    internal Collider water;
    /// <summary>
    /// -1 marks a slot that was never recorded, so the freshness test in Key fails until a real ray
    /// test lands.
    /// </summary>
    internal int frame = -1;
  }

  /// <summary>
  /// Index 0 holds the ray test without water and index 1 the one with water; `last` has the live
  /// results, `frozen` what Key copied.
  /// </summary>
  private static readonly Hit[] last = [new(), new()];
  private static readonly Hit[] frozen = [new(), new()];

  internal static void Key(Player player)
  {
    if (Locked)
    {
      Release(player, "2ndHoe: area unlocked");
      return;
    }
    var ghost = Shape.Ghost(player);
    var fresh = last[0];
    // Locking needs a ground hit recorded at most 2 frames ago, e.g. at frame 200 a record from
    // frame 197 is refused as stale.
    if (!ghost || !Shape.Engaged(player) || !fresh.hit || Time.frameCount - fresh.frame > 2)
    {
      player.Message(MessageHud.MessageType.Center, "2ndHoe: aim where the area should go, then lock");
      return;
    }
    for (var i = 0; i < 2; i++) Copy(last[i], frozen[i]);
    // If the water slot missed or is stale, the ground record stands in, so both kinds of ray test
    // answer the same point.
    if (!frozen[1].hit || Time.frameCount - frozen[1].frame > 2) Copy(last[0], frozen[1]);
    Center = ghost.transform.position;
    Forward = Shape.Facing(player);
    Feet = player.transform.position;
    // Without a ZoneSystem instance the raw feet height is used even when airborne.
    FeetY = player.IsOnGround() || !ZoneSystem.instance ? Feet.y : ZoneSystem.instance.GetGroundHeight(Feet);
    lockedTool = Shape.Tool(player);
    Locked = true;
    player.Message(MessageHud.MessageType.Center, "2ndHoe: area locked: move around, left click to apply, " + HoeWindow.KeyName(Plugin.LockKey.Value) + " to release");
  }

  internal static void Tick(Player player)
  {
    if (!Locked) return;
    if (!player || player.IsDead() || !Plugin.Active || !Shape.HoeOut(player))
    {
      Release(player);
      return;
    }
    if (Shape.Tool(player) != lockedTool)
    {
      Release(player, "2ndHoe: area unlocked (another tool)");
      return;
    }
    // Distance is measured in 3D from the ghost centre, so climbing far above it also counts, e.g.
    // 50.1 units away releases.
    if (Vector3.Distance(player.transform.position, Center) > MaxDistance)
      Release(player, "2ndHoe: area unlocked (too far away)");
  }

  internal static void Release(Player player, string message = null)
  {
    // Only the flag is cleared; the frozen hits and Center keep their values until the next lock
    // overwrites them.
    if (!Locked) return;
    Locked = false;
    if (player && message != null) player.Message(MessageHud.MessageType.Center, message);
  }

  private static void Copy(Hit from, Hit to)
  {
    to.hit = from.hit;
    to.point = from.point;
    to.normal = from.normal;
    to.piece = from.piece;
    to.heightmap = from.heightmap;
    to.water = from.water;
    to.frame = from.frame;
  }

  // While unlocked the local player's ray tests are recorded; while locked the frozen ones are answered instead.
  [HarmonyPatch(typeof(Player), nameof(Player.PieceRayTest)), HarmonyPriority(Priority.Last)]
  private static class Ray
  {
    /// <summary>
    /// Priority Last runs this after other postfixes, so its frozen answer is the one callers see;
    /// other players' tests pass through unchanged.
    /// </summary>
    private static void Postfix(Player __instance, ref bool __result, ref Vector3 point, ref Vector3 normal, ref Piece piece, ref Heightmap heightmap, ref Collider waterSurface, bool water)
    {
      if (__instance != Player.m_localPlayer) return;
      var slot = water ? 1 : 0;
      if (!Locked)
      {
        var fresh = last[slot];
        fresh.hit = __result;
        fresh.point = point;
        fresh.normal = normal;
        fresh.piece = piece;
        fresh.heightmap = heightmap;
        fresh.water = waterSurface;
        fresh.frame = Time.frameCount;
        return;
      }
      var stored = frozen[slot];
      __result = stored.hit;
      point = stored.point;
      normal = stored.normal;
      // The checks turn a since-destroyed Unity object into a true null before handing it back.
      piece = stored.piece ? stored.piece : null;
      heightmap = stored.heightmap ? stored.heightmap : null;
      waterSurface = stored.water ? stored.water : null;
    }
  }
}

// No hoe may be equipped while 2ndBuild is building; its API is looked up once by name.
internal static class BuildGuard
{
  /// <summary>
  /// Set before the lookup, so a missing API is searched for only once and Building stays false
  /// afterwards.
  /// </summary>
  private static bool looked;
  private static System.Func<bool> building;

  internal static bool Building()
  {
    if (!looked)
    {
      looked = true;
      var api = AccessTools.TypeByName("SecondBuild.Api");
      var getter = api != null ? AccessTools.PropertyGetter(api, "Building") : null;
      if (getter != null) building = AccessTools.MethodDelegate<System.Func<bool>>(getter);
    }
    return building != null && building();
  }

  [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem)), HarmonyPriority(Priority.VeryHigh)]
  private static class Equip
  {
    private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
    {
      // Only the local player equipping an item whose build-piece table counts as a hoe table is
      // blocked, and only while Building reports true.
      if (item == null || __instance != Player.m_localPlayer || !Shape.IsHoeTable(item.m_shared.m_buildPieces) || !Building()) return true;
      Player.m_localPlayer.Message(MessageHud.MessageType.Center, "2ndBuild is building: no hoe until it's done (or aborted)");
      // Skipping the original and reporting false leaves the item unequipped; VeryHigh priority
      // runs this ahead of most other prefixes.
      __result = false;
      return false;
    }
  }
}
