using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SecondHoe;

// Equipping a copy of the game's own hoe or cultivator without carrying one. The copies are made-up items
// rather than inventory ones, so a real tool in the inventory is left where it is.
static class NoTool
{
	/// <summary>
	/// Index 0 is the hoe and 1 the cultivator, matching the two keys in Update.
	/// </summary>
	static readonly string[] Prefabs = { "Hoe", "Cultivator" };
	static readonly ItemDrop.ItemData[] phantoms = new ItemDrop.ItemData[Prefabs.Length];
	static ObjectDB madeFor;

	// The copies are made once per object database and made anew when it changes
	internal static bool IsPhantom(ItemDrop.ItemData item)
	{
		return item != null && Array.IndexOf(phantoms, item) >= 0;
	}

	static ItemDrop.ItemData Phantom(int i)
	{
		// A different object database drops every copy, so they are rebuilt from its prefabs.
		if (ObjectDB.instance != madeFor)
		{
			madeFor = ObjectDB.instance;
			for (int j = 0; j < phantoms.Length; j++) phantoms[j] = null;
		}
		if (phantoms[i] != null) return phantoms[i];
		if (!madeFor) return null;
		GameObject prefab = madeFor.GetItemPrefab(Prefabs[i]);
		ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
		if (!drop) return null;
		ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
		// The copy shares the prefab's shared data, so its name, stats and piece table are the
		// game's own; only the per-item fields are set here.
		phantoms[i] = new ItemDrop.ItemData
		{
			m_shared = shared,
			m_dropPrefab = prefab,
			m_stack = 1,
			m_quality = 1,
			m_durability = shared.m_maxDurability,
			m_customData = new Dictionary<string, string>()
		};
		return phantoms[i];
	}

	// A copy is only offered once the player knows the real tool
	static bool Discovered(Player player, ItemDrop.ItemData item)
	{
		return player.IsMaterialKnown(item.m_shared.m_name);
	}

	// The copies never wear out, and the two configured keys equip or put away a copy
	internal static void Update(Player player)
	{
		// Runs even with the option off, so an equipped copy never wears down.
		foreach (ItemDrop.ItemData data in phantoms) if (data != null) data.m_durability = data.m_shared.m_maxDurability;
		if (!Plugin.NoToolNeeded.Value) return;
		// The hoe key wins when both are pressed on the same frame.
		if (Plugin.HoeKey.Value.IsDown()) Toggle(player, 0);
		else if (Plugin.CultivatorKey.Value.IsDown()) Toggle(player, 1);
	}

	static void Toggle(Player player, int i)
	{
		ItemDrop.ItemData data = Phantom(i);
		if (data == null) return;
		// Pressing again while the copy is in the right hand puts it away, before any other check.
		if (ReferenceEquals(Patches.RightItem(player), data)) { player.UnequipItem(data); return; }
		string name = Localization.instance != null ? Localization.instance.Localize(data.m_shared.m_name) : Prefabs[i];
		if (!Discovered(player, data)) { player.Message(MessageHud.MessageType.Center, "You haven't found a " + name + " yet"); return; }
		if (player.InAttack() || player.IsDead()) return;
		player.EquipItem(data);
	}

	[HarmonyPatch(typeof(Inventory), "ContainsItem")]
	static class Contains
	{
		/// <summary>
		/// Skipping the original and returning true makes any inventory report that it holds a
		/// copy.
		/// </summary>
		static bool Prefix(ItemDrop.ItemData item, ref bool __result)
		{
			if (!IsPhantom(item)) return true;
			__result = true;
			return false;
		}
	}

	// Where NorseSense's mass farming looks for a cultivator that can plant a seed, a known copy counts as one
	[HarmonyPatch]
	static class NorseReplant
	{
		static MethodBase target;

		/// <summary>
		/// When the type or method is not found this returns false, and Harmony then applies no
		/// patch.
		/// </summary>
		static bool Prepare()
		{
			target = AccessTools.Method(AccessTools.TypeByName("NorseSense.MassFarming"), "Cultivator", new[] { typeof(Player), typeof(Piece) });
			return target != null;
		}

		static MethodBase TargetMethod() => target;

		static void Postfix(Player player, Piece seed, ref ItemDrop.ItemData __result)
		{
			// This only fills in when the original found no tool, and the copies are tried hoe
			// first.
			if (__result != null || !Plugin.NoToolNeeded.Value || !player || !seed) return;
			for (int i = 0; i < phantoms.Length; i++)
			{
				ItemDrop.ItemData data = Phantom(i);
				PieceTable table = data != null ? data.m_shared.m_buildPieces : null;
				if (!table || !Discovered(player, data)) continue;
				foreach (GameObject piece in table.m_pieces) if (piece && piece.GetComponent<Piece>() == seed) { __result = data; return; }
			}
		}
	}

	// The local player's inventory offers the build pieces of every known copy, as though the tools were carried
	[HarmonyPatch(typeof(Inventory), "GetAllPieceTables")]
	static class PieceTables
	{
		static void Postfix(Inventory __instance, List<PieceTable> __0)
		{
			Player player = Player.m_localPlayer;
			// Only the local player's inventory gains tables; __0 is the list the original fills.
			if (!Plugin.NoToolNeeded.Value || !player || !ReferenceEquals(__instance, player.GetInventory())) return;
			for (int i = 0; i < phantoms.Length; i++)
			{
				ItemDrop.ItemData data = Phantom(i);
				PieceTable table = data != null ? data.m_shared.m_buildPieces : null;
				// A table already in the list is not added a second time.
				if (!table || !Discovered(player, data) || __0.Contains(table)) continue;
				__0.Add(table);
			}
		}
	}
}
