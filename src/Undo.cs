/*
 * Keeps the newest hoe edits so that a click with the Undo modifier can take them back. Terrain
 * fills an edit with a snapshot of every vertex before the stroke writes it, Paving and Trim add
 * the pieces they laid, and a survey apply adds the pins it moved. Run undoes the newest edit
 * near the player: the vertices are rewritten from their snapshots, the pieces removed and the
 * pins stood back. Cleared trees and rocks are not part of an edit and stay gone.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SecondHoe;

internal static class Undo
{
    // One click or survey apply.
    internal sealed class Edit
    {
        internal Vector3 Center;
        internal float Reach;
        internal string Tool;
        internal readonly List<CompSnapshot> Comps = new();
        // Paving and trim pieces the click laid; may hold ZDOID.None.
        internal readonly List<ZDOID> Pieces = new();
        // Survey pin ids and their bases before the apply moved them.
        internal readonly List<(long, Vector3)> Pins = new();
    }

    // One terrain component's vertices before the stroke; entry k of each list belongs to Index[k].
    internal sealed class CompSnapshot
    {
        internal ZDOID Id;
        internal readonly List<int> Index = new();
        internal readonly List<float> Level = new();
        internal readonly List<float> Smooth = new();
        internal readonly List<bool> ModifiedHeight = new();
        internal readonly List<bool> ModifiedPaint = new();
        internal readonly List<Color> Paint = new();
    }

    // Oldest first.
    private static readonly List<Edit> History = new();

    // [General] Undo history 0 turns the history off.
    internal static bool Recording => Plugin.UndoHistory.Value > 0;

    internal static int Count => History.Count;

    // Keeps the edit itself, not a copy, since a survey apply adds its pins after pushing.
    internal static void Push(Edit edit)
    {
        if (edit == null || !Recording) return;
        History.Add(edit);
        while (History.Count > Plugin.UndoHistory.Value) History.RemoveAt(0);
    }

    internal static void Clear() => History.Clear();

    // Undoes the newest edit within [General] Range of the player and drops it from the history.
    internal static void Run(Player player)
    {
        Vector3 at = player.transform.position;
        int k = History.FindLastIndex(e => Vector3.Distance(e.Center, at) <= Plugin.Range.Value);
        if (k < 0)
        {
            player.Message(MessageHud.MessageType.TopLeft, $"2ndHoe: nothing to undo within {Plugin.Range.Value:0} m");
            return;
        }
        Edit edit = History[k];
        History.RemoveAt(k);

        foreach (CompSnapshot snap in edit.Comps)
        {
            GameObject go = ZNetScene.instance ? ZNetScene.instance.FindInstance(snap.Id) : null;
            TerrainComp comp = go ? go.GetComponent<TerrainComp>() : null;
            if (!Terrain.Ready(comp)) continue;
            Terrain.Restore(comp, snap);
            Terrain.Commit(comp, Shape.BestHeightmap(comp.transform.position), edit.Center, edit.Reach);
        }
        foreach (ZDOID id in edit.Pieces) Trim.Remove(id);
        if (edit.Pins.Count > 0) Survey.PutBack(player, edit.Pins);

        player.Message(MessageHud.MessageType.TopLeft, $"2ndHoe undo: {edit.Tool}, {Count} left");
    }
}
