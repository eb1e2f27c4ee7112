using System;
using HarmonyLib;
using UnityEngine;

namespace CysaLia.BetterPaths
{
    [HarmonyPatch]
    internal static class Patches
    {
        /// <summary>
        /// Set in the prefix and used by TerrainOp.Awake during vanilla placement. The postfix
        /// clears it, so a refused placement never leaves a strip behind for a later op.
        /// </summary>
        private static Strip? Pending;
        private static bool pendingFromCamera;
        private static bool pendingNewPath;

        /// <summary>
        /// Decides the strip at placement time, from the ghost's spot (the same spot the server re-checks), and takes the materials for its whole
        /// length up front, while everything that can say no is still ahead. Vanilla then consumes the one tallied up for one spot.
        /// </summary>
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        [HarmonyPrefix]
        private static bool TryPlacePiecePrefix(Player __instance, Piece piece, ref bool __result)
        {
            Pending = null;
            if (__instance != Player.m_localPlayer || piece == null) return true;

            Tool tool = Tools.Of(piece.gameObject);
            bool altPlace = Tools.AltPlaceHeld(__instance);
            // Shift with Pathen falls through to vanilla. Shift with Paved road makes a round pad.
            if (!Tools.Handles(tool) || (altPlace && !Tools.PaintOnly(tool))) return true;

            // The ghost is refreshed first so the aim matches this exact frame.
            Access.UpdatePlacementGhost(__instance, false);
            GameObject ghost = Access.PlacementGhost(__instance);
            if (ghost == null || !ghost.activeSelf) return true;  // nothing worth placing where you stand

            Vector3 aim = ghost.transform.position;
            bool fromCamera = !altPlace && FreeCam.Active(__instance);
            bool newPath = false;

            bool ok;
            Strip strip;
            string error = null;
            if (altPlace)
            {
                strip = Strip.Make(__instance, aim, aim, tool);
                ok = true;
            }
            else if (fromCamera)
            {
                strip = Strip.Make(__instance, FreeCam.StartFor(tool, aim, out newPath), aim, tool);
                ok = true;
            }
            else
            {
                ok = Strip.TryFromFeet(__instance, aim, tool, out strip, out error);
            }

            if (!ok || !CheckArea(strip, out error) || !CheckCost(__instance, piece, ref strip, out error))
            {
                __instance.Message(MessageHud.MessageType.Center, error);
                __result = false;
                return false;
            }

            Pending = strip;
            pendingFromCamera = fromCamera;
            pendingNewPath = newPath;
            return true;
        }

        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        [HarmonyPostfix]
        private static void TryPlacePiecePostfix() => Pending = null;

        /// <summary>
        /// The one chokepoint for placing pieces: the game attaches TerrainOp to the ghost in TryPlacePiece, and every client asks terrain for the
        /// op once the placed piece exists. Here that becomes one strip instead of one endpoint op.
        /// </summary>
        [HarmonyPatch(typeof(TerrainOp), "Awake")]
        [HarmonyPrefix]
        private static bool TerrainOpAwakePrefix(TerrainOp __instance)
        {
            if (!Pending.HasValue || TerrainOp.m_forceDisableTerrainOps) return true;

            Strip strip = Pending.Value;
            Pending = null;
            // An op from another tool is left to vanilla. Pending is already cleared, so it cannot
            // be reused.
            if (Tools.Of(__instance.gameObject) != strip.Tool) return true;

            Grading.Send(strip);
            if (pendingFromCamera)
            {
                FreeCam.Remember(strip.Tool, strip.End);
                if (pendingNewPath && Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                        $"New path: clicks within {Settings.MaxDistance.Value:0} m connect");
            }

            // Vanilla's own materials check and spending belong to the TerrainOp it is about to drop, so the extra copies of the cost are spent here.
            Player player = Player.m_localPlayer;
            Piece piece = __instance.GetComponent<Piece>();
            // Vanilla spends one copy of the cost itself, so only the multiplier minus one is
            // spent here.
            if (strip.CostMultiplier > 1 && player != null && piece != null && !IsFree(player, piece))
                player.ConsumeResources(piece.m_resources, 0, -1, strip.CostMultiplier - 1);

            // Returning false skips the original Awake, so OnPlaced is called here directly.
            Access.OnPlaced(__instance);
            UnityEngine.Object.Destroy(__instance.gameObject);  // skip the remaining Awake work; nothing else is left worth doing
            return false;
        }

        /// <summary>
        /// Paved road floats its ghost at the height of your feet; that is the one terrain height a paved road ignores, so the ghost is dropped back
        /// onto the ground.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        [HarmonyPostfix]
        private static void UpdatePlacementGhostPostfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            GameObject ghost = Access.PlacementGhost(__instance);
            if (ghost == null || !ghost.activeSelf || Tools.Of(ghost) != Tool.PavedRoad || !Tools.Handles(Tool.PavedRoad)) return;

            Vector3 at = ghost.transform.position;
            if (ZoneSystem.instance.GetGroundHeight(at, out float ground))
                ghost.transform.position = new Vector3(at.x, ground, at.z);
        }

        [HarmonyPatch(typeof(TerrainComp), "Awake")]
        [HarmonyPostfix]
        private static void TerrainCompAwakePostfix(TerrainComp __instance) => Grading.Register(__instance);

        /// <summary>
        /// Saves the ground of the current pass before it does its own edit and every edit after it, so a strip reads a still-full-force backdrop
        /// whichever of players claimed a heightmap in which order.
        /// </summary>
        [HarmonyPatch(typeof(TerrainComp), "ApplyToHeightmap")]
        [HarmonyPrefix]
        private static void ApplyToHeightmapPrefix(TerrainComp __instance, System.Collections.Generic.List<float> heights, float[] baseHeights)
        {
            Grading.RememberGround(__instance, heights, baseHeights);
        }

        // --- area checks, mirroring every sample of the strip, the same way the vanilla one-point checks run -------------------------

        private static bool CheckArea(Strip strip, out string error)
        {
            error = null;
            // One sample per meter, at least one. A 5.3 m strip gives 6 intervals, so 7 points are
            // checked.
            int samples = Mathf.Max(1, Mathf.CeilToInt(strip.Length));
            for (int i = 0; i <= samples; i++)
            {
                var point = Vector3.Lerp(strip.Start, strip.End, i / (float)samples);
                if (!PrivateArea.CheckAccess(point, strip.HalfWidth + strip.Blend, true, false)) { error = "$msg_privatezone"; return false; }
                if (Location.IsInsideNoBuildLocation(point)) { error = "$msg_nobuildzone"; return false; }
            }
            return true;
        }

        private static bool CheckCost(Player player, Piece piece, ref Strip strip, out string error)
        {
            error = null;
            float metersPerStone = Settings.MetersPerStone.Value;
            if (strip.Tool != Tool.PavedRoad || metersPerStone <= 0f || strip.IsPad) return true;

            // The 0.05 m tolerance keeps aiming noise from costing an extra stone. At 2 m per
            // stone, 4.03 m costs ceil(3.98 / 2) = 2, not 3.
            int wanted = Mathf.Max(1, Mathf.CeilToInt((strip.Length - 0.05f) / metersPerStone));
            if (wanted == 1 || IsFree(player, piece)) { strip.CostMultiplier = wanted; return true; }

            int times = wanted;
            while (times > 1 && !HaveTimes(player, piece, times)) times--;
            strip.CostMultiplier = times;
            if (times < wanted)
            {
                float full = strip.Length;
                float shorter = Mathf.Min(full, times * metersPerStone);
                var direction = strip.Direction;
                // The end is pulled back along the strip to what the stone covers, keeping its
                // height.
                strip.End = new Vector3(strip.Start.x + direction.x * shorter, strip.End.y, strip.Start.z + direction.z * shorter);
                player.Message(MessageHud.MessageType.TopLeft,
                    $"Out of {Localization.instance.Localize(piece.m_resources[0].m_resItem.m_itemData.m_shared.m_name)}: " +
                    $"paved {shorter:0.#} of {full:0.#} m");
            }
            return true;
        }

        private static bool HaveTimes(Player player, Piece piece, int times)
        {
            var originals = new int[piece.m_resources.Length];
            for (int i = 0; i < originals.Length; i++) originals[i] = piece.m_resources[i].m_amount;
            try
            {
                // Amounts are multiplied only for this check. The finally block puts them back
                // even if HaveRequirements throws.
                foreach (var requirement in piece.m_resources) requirement.m_amount *= times;
                return player.HaveRequirements(piece, Player.RequirementMode.CanBuild);
            }
            finally
            {
                for (int i = 0; i < originals.Length; i++) piece.m_resources[i].m_amount = originals[i];
            }
        }

        private static bool IsFree(Player player, Piece piece)
        {
            return player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());
        }
    }
}
