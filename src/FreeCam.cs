using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaLia.BetterPaths
{
    /// <summary>
    /// Keeps one place in mind per hoe across builder sessions, so the build camera can chain a path out of separate clicks.
    /// </summary>
    internal static class FreeCam
    {
        private const float DetachedDistance = 15f;

        /// <summary>
        /// There is one chain per tool, so Pathen and Paved road clicks never join each other's
        /// paths.
        /// </summary>
        private static readonly Dictionary<Tool, Vector3> lastPoint = new Dictionary<Tool, Vector3>();

        private static FieldInfo magicCamActive;
        private static bool lookedForMagicCam;

        /// <summary>
        /// While the Magic Camera mod is present, its build cam flag tells whether the build cam is on. Without it, the camera being pulled
        /// clear of the body marks the build cam.
        /// </summary>
        public static bool Active(Player player)
        {
            // Magic Camera is looked up once by type name. If it is absent, the distance test
            // below is used from then on.
            if (!lookedForMagicCam)
            {
                lookedForMagicCam = true;
                var plugin = AccessTools.TypeByName("CysaLia.MagicCam.Plugin");
                magicCamActive = plugin != null ? AccessTools.Field(plugin, "BuildCameraActive") : null;
            }
            if (magicCamActive != null) return (bool)magicCamActive.GetValue(null);

            return player != null && GameCamera.instance != null &&
                   Vector3.Distance(GameCamera.instance.transform.position, player.GetEyePoint()) > DetachedDistance;
        }

        private static bool wasActive;

        public static void Track()
        {
            bool active = Player.m_localPlayer != null && Active(Player.m_localPlayer);
            // Any switch of the build camera, on or off, drops every chain, so each session starts
            // fresh.
            if (active != wasActive)
            {
                wasActive = active;
                lastPoint.Clear();
            }
        }

        /// <summary>
        /// The start of the next path: where the last one ended, while that is no further away than the max distance, else where you are aiming.
        /// </summary>
        public static Vector3 StartFor(Tool tool, Vector3 aim, out bool newPath)
        {
            if (lastPoint.TryGetValue(tool, out Vector3 last))
            {
                // Only horizontal distance counts. A height difference never breaks a chain.
                float dx = aim.x - last.x, dz = aim.z - last.z;
                if (new Vector2(dx, dz).magnitude <= Settings.MaxDistance.Value)
                {
                    newPath = false;
                    return last;
                }
            }
            newPath = true;
            return aim;
        }

        public static void Remember(Tool tool, Vector3 end) => lastPoint[tool] = end;
    }
}
