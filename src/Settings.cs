/*
 * Declares the mod's config entries and binds them all in one pass, each flagged admin-only. The
 * shared Listing hands out a falling display order starting at 100, so the entries list in the
 * order they are bound. Plugin.Awake calls Bind before patching, so every entry exists before any
 * patch reads it.
 */
using BepInEx.Configuration;

namespace CysaLia.BetterPaths
{
    internal static class Settings
    {
        public static ConfigEntry<bool> PathenGrades;
        public static ConfigEntry<bool> PavedRoadPaints;

        /// <summary>
        /// Read in Grading.Apply to choose the mask repaint over the paint-op pass for paint-only
        /// strips.
        /// </summary>
        public static ConfigEntry<bool> PaveOnlyPaths;

        /// <summary>
        /// The ranges attached at binding keep these values inside their limits.
        /// </summary>
        public static ConfigEntry<float> Width;
        public static ConfigEntry<float> EdgeBlend;
        public static ConfigEntry<float> MaxDistance;
        public static ConfigEntry<float> PaintMargin;

        /// <summary>
        /// Patches.CheckCost turns this into a cost multiplier. For example, a 5 m strip at 2 m per
        /// stone takes CeilToInt(4.95 / 2) = 3 stones; 0 skips the multiplier.
        /// </summary>
        public static ConfigEntry<float> MetersPerStone;

        /// <summary>
        /// Carries the config file and the next display order between Bind calls.
        /// </summary>
        private struct Listing
        {
            public ConfigFile config;
            public int order;
        }

        public static void Bind(ConfigFile config)
        {
            // The first entry gets order 100 and each one after it a lower number.
            var listing = new Listing { config = config, order = 100 };

            // ---- Tools --------------------------------------------------------------------------------------------------------------

            PathenGrades = Bind(ref listing, "1 - Tools", "Pathen grades", true,
                "Pathen grades an even slope from your feet to where you aim (in the build camera: from your last click), then paints it dirt. Off: vanilla Pathen. " +
                "Holding Shift gives vanilla Pathen either way (paints dirt only).");
            PavedRoadPaints = Bind(ref listing, "1 - Tools", "Paved road paints", true,
                "Paved road only paints stone over the ground, never changing its height: along a strip from your feet to where you aim (in the build camera: from " +
                "your last click). Shift paints a round patch where you aim. " +
                "Off: vanilla Paved road (smooths the ground toward the height of your feet).");

            PaveOnlyPaths = Bind(ref listing, "1 - Tools", "Paved road only on paths", true,
                "Paved road lays stone only where the ground is already dirt or paved (a path), so a click that spills onto grass leaves the grass alone. " +
                "Off: it paves the whole strip.");

            // ---- Shape ------------------------------------------------------------------------------------------------------------------

            Width = Bind(ref listing, "2 - Shape", "Path width", 4f,
                "Width of the flat part of the path, in meters.", new AcceptableValueRange<float>(1f, 10f));
            EdgeBlend = Bind(ref listing, "2 - Shape", "Edge blend", 1.5f,
                "How far past the sides and the far end the path blends into the ground around it, in meters. 0 = hard edges.", new AcceptableValueRange<float>(0f, 5f));
            PaintMargin = Bind(ref listing, "2 - Shape", "Paint margin", 0.25f,
                "How far past each side of the path the dirt or paving goes, in meters, so the edges come out clean. The banks beyond keep their grass.", new AcceptableValueRange<float>(0f, 2f));
            // FreeCam.StartFor compares the distance between clicks with this value.
            MaxDistance = Bind(ref listing, "2 - Shape", "Max distance from feet", 8f,
                "Longest strip, in meters. Walking: a click further than this from your feet is refused. In the build camera: a click further than this from " +
                "your last click starts a new path.", new AcceptableValueRange<float>(2f, 20f));

            // ---- Cost -------------------------------------------------------------------------------------------------------------------

            MetersPerStone = Bind(ref listing, "3 - Cost", "Paved road meters per stone", 2f,
                "Paved road takes its stone once per this many meters of path, rounded up (vanilla takes 1 stone per click). 0 = once per click, like vanilla. Pathen is free, like vanilla.",
                new AcceptableValueRange<float>(0f, 20f));
        }

        /// <summary>
        /// listing is passed by ref, so the decrement of order carries into the next call.
        /// </summary>
        private static ConfigEntry<T> Bind<T>(ref Listing listing, string section, string key, T value, string description,
            AcceptableValueBase range = null)
        {
            // Post-decrement: this entry takes the current order and the next gets one less.
            return listing.config.Bind(section, key, value,
                new ConfigDescription(description, range, new ConfigurationManagerAttributes { IsAdminOnly = true, Order = listing.order-- }));
        }
    }
}
