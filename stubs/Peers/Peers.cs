// Stand-ins for the other plugins the plugin meets by their loader ids and type names (an area
// hoe with a free camera and mass farming, a build camera, terrain limits, a building mod): only
// the members it looks up. The host loads this assembly only when asked.
using System.Linq;
using BepInEx;

namespace NorseSense
{
    [BepInPlugin("NorseSense", "NorseSense", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }

    public static class Compat
    {
        // Who has switched its area terrain tool off; empty while it is on.
        public static string AreaTerrainDisabledBy = "";
    }

    public static class Freecam
    {
        public static bool Active;
    }

    public static class MassFarming
    {
        // The tool in the player's inventory whose pieces include the seed, or null.
        public static ItemDrop.ItemData Cultivator(Player player, Piece seed) =>
            player.GetInventory().m_inventory.FirstOrDefault(i => i.m_shared.m_buildPieces && i.m_shared.m_buildPieces.m_pieces.Contains(seed.gameObject));
    }
}

namespace BuildCamera
{
    [BepInPlugin("valheim.buildcamera", "Build Camera", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public bool Active { get; set; }
    }
}

namespace OCDheim
{
    [BepInPlugin("dymek.dev.OCDheim", "OCDheim", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake()
        {
            Config.Bind("Terrain Modification", "Raise Terrain Limit", 1.5f, "How far the terrain may be raised, in metres.");
            Config.Bind("Terrain Modification", "Lower Terrain Limit", 1f, "How far the terrain may be lowered, in metres.");
        }
    }
}

namespace SecondBuild
{
    public static class Api
    {
        public static bool Building { get; set; }
    }
}
