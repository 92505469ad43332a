/*
 * Harmony patches that let the second hoe take over a click: while Shape reports the hoe engaged,
 * the PlacePiece prefix runs the survey, clearing, terrain, paving and trim steps itself and then
 * skips the game's placement. A flag set around UpdatePlacement limits the requirement, material
 * and stamina patches to the hoe's own placement, where free building or a held modifier waives
 * them. Other patches take the piece layers off the placement ray so the hoe aims at the ground.
 * The static flags at the top bend input reads: AltPlace can be forced on, and the scroll wheel
 * and crouch can be held off.
 */
using HarmonyLib;
using UnityEngine;

namespace SecondHoe
{
    internal static class Patches
    {
        /// <summary>
        /// While true, ZInput.GetButton reports AltPlace as held.
        /// </summary>
        internal static bool ForceAltPlace;
        /// <summary>
        /// While true, the game reads the scroll wheel as zero.
        /// </summary>
        internal static bool ScrollCaptured;
        /// <summary>
        /// While true, SetControls always receives crouch as false.
        /// </summary>
        internal static bool CrouchBlocked;
        /// <summary>
        /// Only a switch: CameraFacing also needs the plugin active and the player not surveying.
        /// </summary>
        internal static bool CameraFacingOn;

        private const float TreeMargin = 0.5f;

        internal static bool CameraFacing
            => Plugin.Active && CameraFacingOn && !Survey.On(Player.m_localPlayer);

        // set while the hoe's placement update runs
        private static bool inPlacement;
        /// <summary>
        /// KeyCode.None means the key is unbound, so it never counts as held. Unlike the undo and
        /// height lock modifiers below, this also needs Plugin.Active.
        /// </summary>
        internal static bool CameraFacingKeyHeld
            => Plugin.Active && Plugin.CameraFacingKey.Value != KeyCode.None
            && Input.GetKey(Plugin.CameraFacingKey.Value);
        internal static bool UndoHeld
            => Plugin.UndoModifier.Value != KeyCode.None
            && Input.GetKey(Plugin.UndoModifier.Value);
        internal static bool HeightLockHeld
            => Plugin.HeightLockModifier.Value != KeyCode.None
            && Input.GetKey(Plugin.HeightLockModifier.Value);
        /// <summary>
        /// A click with either modifier held places nothing, and it is waived from materials and
        /// stamina.
        /// </summary>
        private static bool ModifierClick => UndoHeld || HeightLockHeld;

        /// <summary>
        /// Field references to private game fields, used after a hoe click to play the right hand
        /// item's attack animation.
        /// </summary>
        internal static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> Zanim =
            AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");

        // The 2nd hoe's placement, in place of the vanilla one.
        [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
        [HarmonyPriority(Priority.First)]
        private static class Place
        {
            private static bool Prefix(Player __instance, Piece piece, Vector3 pos)
            {
                // Every return of true before the work lets the game's own PlacePiece run.
                if (!Shape.Engaged(__instance))
                    return true;
                // placement of other pieces stays vanilla
                if (piece != __instance.GetSelectedPiece())
                    return true;
                // a click with a modifier held places nothing
                if (Patches.ModifierClick)
                    return false;

                if (Survey.On(__instance))
                {
                    Survey.Place(__instance, pos);
                    return false;
                }

                Tool tool = Shape.Tool(__instance);
                // Reset before the shape is built so that the log line reports only this click's
                // LOD ground samples.
                Shape.LodSamples = 0;
                Shape shape = Shape.ForClick(__instance, pos, tool);
                bool stripMode = Trim.Applies(tool);
                // In strip mode the zone check and the terrain edit cover the shape widened by the
                // strip width. Otherwise they cover the shape itself.
                Shape cleanup = stripMode ? shape.Widened(Trim.StripWidth()) : shape;

                // A dressed tool is checked over DressRadius instead of Radius. A refused click
                // changes nothing and only shows the private zone message.
                if (!PrivateArea.CheckAccess(cleanup.Center,
                    Shape.Dressed(tool) ? cleanup.DressRadius : cleanup.Radius, true, false))
                {
                    __instance.Message(MessageHud.MessageType.Center, "$msg_privatezone", 0, null);
                    return false;
                }

                // a strip is cleared half a metre beyond its trim width, either whole
                // or, when clearing is off, side by side
                float reach = stripMode ? Trim.StripWidth() + TreeMargin : 0f;
                bool noDrops = Plugin.Clear.Value == ClearMode.NoDrops;
                // The Restore tool never clears. A whole clear uses the shape widened by the reach
                // in strip mode, and the cleanup shape otherwise.
                if (Plugin.Clear.Value != ClearMode.Off && tool != Tool.Restore)
                    Clearing.Run(__instance, stripMode ? shape.Widened(reach) : cleanup, noDrops);
                else if (stripMode)
                    foreach (int side in new[] { -1, 1 })
                        Clearing.Run(__instance, shape.Strip(side, reach), noDrops);

                Undo.Edit edit;
                // Paving and trim run only when Terrain.Apply returns an edit. Paving adds the ids
                // of the pieces it lays to that edit's Pieces list, and Trim.Run is given the same
                // list.
                string result = Terrain.Apply(tool, cleanup, out edit);
                if (edit != null && Paving.Applies(tool))
                {
                    string pave = Paving.Run(__instance, shape, edit.Pieces);
                    if (pave != null)
                        result += ", " + pave;
                }
                if (edit != null && stripMode)
                {
                    string strip = Trim.Run(__instance, shape, edit.Pieces, 0);
                    if (strip != null)
                        result += ", " + strip;
                }
                else
                {
                    // Reached whenever no strip trim ran, which includes a strip click that got no
                    // edit. The number of trim pieces Clean removed is appended to the message.
                    int cleaned = Trim.Clean(shape, false, 0f);
                    if (cleaned > 0)
                        result += $", {cleaned} trim removed";
                }
                // Pushed only after paving and trim, so the edit already holds the ids of the
                // pieces they added.
                Undo.Push(edit);
                if (Plugin.DevLoaded)
                    Plugin.Log.LogInfo($"[click] {tool} {shape.Mode}{(shape.HeightLocked ? " locked" : "")} step {Plugin.Step.Value:0.0} {shape.HalfWidth * 2f:0.#}x{shape.HalfLength * 2f:0.#} m, look ahead {Plugin.LookAhead.Value}: "
                        + $"{shape.Describe()} | slope {shape.Slope:0.000}, anchor {shape.AnchorY:0.00} at u {shape.AnchorU:0.0}, centre {shape.Center} | join: {(shape.JoinNote == "" ? "off/not tried" : shape.JoinNote)}{(shape.NearNote != "" ? " | " + shape.NearNote : "")} | "
                        + $"{Terrain.LastDiag}, ground samples from LOD only {Shape.LodSamples} | {result}");

                // Plays the terrain op's placed effect at the click point, when the selected piece
                // has a TerrainOp.
                piece.GetComponent<TerrainOp>()?.m_onPlacedEffect.Create(pos, Quaternion.identity, null, 1f);

                // The game's placement is skipped, so the player is turned to the look direction
                // and the right hand item's attack animation is triggered here.
                __instance.FaceLookDirection();
                var item = Patches.RightItem(__instance);
                if (item != null)
                    Patches.Zanim(__instance)?.SetTrigger(item.m_shared.m_attack.m_attackAnimation);
                __instance.Message(MessageHud.MessageType.TopLeft, $"2ndHoe {tool}: {result}", 0, null);
                return false;
            }
        }

        // marks the placement update of the hoe, for the checks below
        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        private static class Placement
        {
            private static void Prefix(Player __instance)
            {
                // Evaluated once per placement update. The patches below act only while this is
                // true.
                Patches.inPlacement = Shape.Engaged(__instance);
            }

            private static void Postfix()
            {
                Patches.inPlacement = false;
            }
        }

        // the hoe aims at the ground, with the piece layers off the placement ray
        [HarmonyPatch(typeof(Player), "PieceRayTest")]
        private static class AimThroughPieces
        {
            private static readonly AccessTools.FieldRef<Player, int> PlaceRayMask
                = AccessTools.FieldRefAccess<Player, int>("m_placeRayMask");
            private static int pieceLayers = -1;

            private static void Prefix(Player __instance, out int __state)
            {
                // int.MinValue marks an untouched mask, so the finalizer knows whether to restore
                // it.
                __state = int.MinValue;
                if (!Shape.Engaged(__instance))
                    return;
                // -1 means the mask has not been looked up yet. It is fetched on first use and
                // then kept.
                if (pieceLayers < 0)
                    pieceLayers = LayerMask.GetMask("piece", "piece_nonsolid");
                __state = PlaceRayMask(__instance);
                // Clears the piece and piece_nonsolid bits, so the ray passes through pieces to
                // reach the ground.
                PlaceRayMask(__instance) = __state & ~pieceLayers;
            }

            /// <summary>
            /// A Harmony finalizer runs even when PieceRayTest throws, so a changed mask is always
            /// put back.
            /// </summary>
            private static void Finalizer(Player __instance, int __state)
            {
                if (__state != int.MinValue)
                    PlaceRayMask(__instance) = __state;
            }
        }

        // while the hoe is placing, free building or a modifier click passes the
        // requirement check
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements),
            typeof(Piece), typeof(Player.RequirementMode))]
        [HarmonyPriority(Priority.Last)]
        private static class Requirements
        {
            /// <summary>
            /// Priority.Last makes this run after other postfixes, so its true overrides their
            /// result.
            /// </summary>
            private static void Postfix(ref bool __result)
            {
                if (Patches.inPlacement && (Plugin.NoStone.Value || Patches.ModifierClick))
                    __result = true;
            }
        }
        // charging the materials is a separate call from the check above. A free place
        // must not charge them either, and neither must a modifier click.
        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        [HarmonyPriority(Priority.First)]
        private static class Consume
        {
            private static void Prefix(ref Piece.Requirement[] requirements)
            {
                // An empty array gives ConsumeResources nothing to charge.
                if (Patches.inPlacement && (Plugin.NoStone.Value || Patches.ModifierClick))
                    requirements = new Piece.Requirement[0];
            }
        }
        // and the stamina, likewise
        [HarmonyPatch(typeof(Player), nameof(Player.GetBuildStamina))]
        [HarmonyPriority(Priority.Last)]
        private static class BuildStamina
        {
            private static void Postfix(ref float __result)
            {
                // Build stamina reads as zero while the hoe places with no-stamina set or a
                // modifier held.
                if (Patches.inPlacement && (Plugin.NoStamina.Value || Patches.ModifierClick))
                    __result = 0f;
            }
        }
        [HarmonyPatch(typeof(Player), nameof(Player.HaveStamina))]
        [HarmonyPriority(Priority.Last)]
        private static class HaveStamina
        {
            private static void Postfix(ref bool __result)
            {
                // Pairs with the zero cost above, so the stamina check also passes.
                if (Patches.inPlacement && (Plugin.NoStamina.Value || Patches.ModifierClick))
                    __result = true;
            }
        }

        // while the camera facing key is held Remove reads as up, and AltPlace
        // reads as held when forced
        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButton), typeof(string))]
        private static class AltPlace
        {
            private static bool Prefix(string name, ref bool __result)
            {
                // Returning false skips ZInput.GetButton and hands back __result. Every other
                // button reads normally.
                if (name == "Remove" && Patches.CameraFacingKeyHeld)
                {
                    __result = false;
                    return false;
                }
                if (!Patches.ForceAltPlace || name != "AltPlace")
                    return true;
                __result = true;
                return false;
            }
        }
        // and the same for the press of Remove
        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown), typeof(string))]
        private static class NoRemove
        {
            private static bool Prefix(string name, ref bool __result)
            {
                // Any other button, or Remove while the camera facing key is up, goes to the real
                // GetButtonDown.
                if (name != "Remove" || !Patches.CameraFacingKeyHeld)
                    return true;
                __result = false;
                return false;
            }
        }

        // while the wheel is captured, the game reads no scrolling
        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
        [HarmonyPriority(Priority.First)]
        private static class Wheel
        {
            /// <summary>
            /// Priority First runs this prefix ahead of lower priority prefixes on the wheel.
            /// </summary>
            private static bool Prefix(ref float __result)
            {
                if (!Patches.ScrollCaptured)
                    return true;
                __result = 0f;
                return false;
            }
        }

        // crouch is held off while blocked
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static class Crouch
        {
            private static void Prefix(ref bool crouch)
            {
                // Changes the argument before SetControls uses it, so only crouch is dropped and
                // the other controls pass through.
                if (Patches.CrouchBlocked)
                    crouch = false;
            }
        }
    }
}
