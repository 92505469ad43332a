/*
 * Connects to neighbouring add-ons only by reflection and config lookups, so any peer that is
 * absent leaves its part inert. Look runs once, lazily, on whichever of Sync, FreeCamera or Limits
 * is called first. It finds each peer by its BepInEx plugin key and caches fields, a property and
 * config entries. Sync hands one peer's area-terrain switch over while the plugin is active and
 * restores the old value afterwards. FreeCamera reads two peers' camera flags. Limits reads raise
 * and lower limits from a third peer's config.
 */
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace SecondHoe;

// Soft connections to neighbouring mods, nothing hard-linked: absent peer, inert line.

internal static class Compat
{
  /// <summary>
  /// Raise and lower limit used when the peer's config entries are absent.
  /// </summary>
  private const float VanillaLimit = 8f;

  private static bool looked;

  // Norse Sense's area-terrain switch is a static string; naming ours turns its area hoe off while ours is on.
  private static FieldInfo nsAreaTerrain;
  private static string nsOriginal;
  private static bool nsSet;

  // OCDheim's terrain limits are read from its own config.
  private static ConfigEntry<float> ocdRaise;
  private static ConfigEntry<float> ocdLower;

  // Free camera modes of neighbouring mods.
  private static FieldInfo nsFreecam;
  private static object buildCam;
  private static PropertyInfo buildCamActive;

  private static void Look()
  {
    looked = true;
    if (Chainloader.PluginInfos.TryGetValue("NorseSense", out var ns) && ns.Instance)
    {
      nsAreaTerrain = ns.Instance.GetType().Assembly.GetType("NorseSense.Compat")?.GetField("AreaTerrainDisabledBy", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
      if (nsAreaTerrain == null) Plugin.Log.LogWarning("Norse Sense found but its area-terrain switch wasn't; its area hoe may still act while 2ndHoe is on.");
      nsFreecam = ns.Instance.GetType().Assembly.GetType("NorseSense.Freecam")?.GetField("Active", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
    }
    if (Chainloader.PluginInfos.TryGetValue("valheim.buildcamera", out var bc) && bc.Instance)
    {
      buildCam = bc.Instance;
      buildCamActive = bc.Instance.GetType().GetProperty("Active", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
    }
    if (Chainloader.PluginInfos.TryGetValue("dymek.dev.OCDheim", out var ocd) && ocd.Instance)
    {
      var config = ocd.Instance.Config;
      config.TryGetEntry("Terrain Modification", "Raise Terrain Limit", out ocdRaise);
      config.TryGetEntry("Terrain Modification", "Lower Terrain Limit", out ocdLower);
    }
  }

  internal static void Sync()
  {
    if (!looked) Look();
    // Acts only when Plugin.Active differs from the last applied state, so the original value is
    // captured once per activation.
    if (nsAreaTerrain == null || nsSet == Plugin.Active) return;
    if (Plugin.Active)
    {
      // The value in place before taking over is kept and written back when the plugin turns
      // inactive.
      nsOriginal = (string)nsAreaTerrain.GetValue(null);
      nsAreaTerrain.SetValue(null, "2ndHoe");
    }
    else nsAreaTerrain.SetValue(null, nsOriginal);
    nsSet = Plugin.Active;
  }

  internal static bool FreeCamera
  {
    get
    {
      if (!looked) Look();
      try
      {
        // The Unity Object test also rejects a camera peer instance that has since been destroyed.
        if (buildCamActive != null && buildCam as Object && (bool)buildCamActive.GetValue(buildCam)) return true;
        return nsFreecam != null && (bool)nsFreecam.GetValue(null);
      }
      catch { return false; }
    }
  }

  internal static void Limits(out float raise, out float lower)
  {
    if (!looked) Look();
    // Negative configured limits are clamped to 0, e.g. -3 gives 0; a missing entry gives
    // VanillaLimit.
    raise = ocdRaise != null ? Mathf.Max(0f, ocdRaise.Value) : VanillaLimit;
    lower = ocdLower != null ? Mathf.Max(0f, ocdLower.Value) : VanillaLimit;
  }
}
