/*
 * Starts the mod, resolves private game members once, and grades and paints terrain strips that
 * clients send to each other. Awake binds the settings, fills Access's field refs and delegates,
 * then applies every Harmony patch in the assembly. If any step throws, it unpatches and leaves
 * ready false, so Update never drives FreeCam tracking. Grading sends each strip as an RPC to the
 * view of every heightmap the strip overlaps. The owner checks the data version and the strip's
 * limits, then rewrites the height deltas and paint through the Access refs and saves.
 * RememberGround runs before each heightmap apply pass and keeps a per-TerrainComp snapshot that
 * Apply grades against.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace CysaLia.BetterPaths
{
    /// <summary>
    /// Jotunn's attributes make every client run the mod with a matching minor version and hold the
    /// settings to their admin-only flags.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "cysalia.betterpaths";
        public const string PluginName = "Better Paths";
        public const string PluginVersion = "1.1.0";

        /// <summary>
        /// Set first thing in Awake; Grading logs through it, so it is null until the plugin has
        /// woken.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// Turns true only after Access.Init and PatchAll both succeed.
        /// </summary>
        private bool ready;

        private void Update()
        {
            // Polls every frame only while the patches are live. Track clears the remembered click
            // points whenever the build camera turns on or off.
            if (ready) FreeCam.Track();
        }

        private void Awake()
        {
            Log = Logger;
            // Bound before patching, because the patches and the ready message below read these
            // entries.
            Settings.Bind(Config);

            var harmony = new Harmony(PluginGuid);
            try
            {
                // A renamed private member throws here, before any patch exists. PatchAll shares
                // the try, so a patch that fails halfway is rolled back by UnpatchSelf below.
                Access.Init();
                harmony.PatchAll(System.Reflection.Assembly.GetExecutingAssembly());
            }
            catch (System.Exception e)
            {
                // Removes whatever PatchAll applied under this id, leaving the game unpatched.
                harmony.UnpatchSelf();
                Log.LogError($"{PluginName} could not hook into this game version; the hoe stays vanilla. {e}");
                // Returns before ready is set, so Update stays idle.
                return;
            }

            ready = true;
            Log.LogInfo($"{PluginName} {PluginVersion} ready " +
                        $"(path width {Settings.Width.Value} m, " +
                        $"Paved road: 1 stone per {Settings.MetersPerStone.Value} m).");
        }
    }

    /// <summary>
    /// Private members the patches need (TerrainComp's grading state), refs resolved once instead of by name on every hoe swing.
    /// </summary>
    internal static class Access
    {
        public static AccessTools.FieldRef<TerrainComp, ZNetView> TerrainView;
        public static AccessTools.FieldRef<TerrainComp, Heightmap> TerrainMap;
        public static AccessTools.FieldRef<TerrainComp, bool> TerrainInitialized;
        public static AccessTools.FieldRef<TerrainComp, int> TerrainWidth;
        public static AccessTools.FieldRef<TerrainComp, float[]> LevelDelta;
        public static AccessTools.FieldRef<TerrainComp, float[]> SmoothDelta;
        public static AccessTools.FieldRef<TerrainComp, bool[]> ModifiedHeight;
        public static AccessTools.FieldRef<TerrainComp, int> Operations;
        public static AccessTools.FieldRef<TerrainComp, Vector3> LastOpPoint;
        public static AccessTools.FieldRef<TerrainComp, float> LastOpRadius;
        public static AccessTools.FieldRef<TerrainComp, Color[]> PaintMask;
        public static AccessTools.FieldRef<TerrainComp, bool[]> ModifiedPaint;
        /// <summary>
        /// Open delegates to private methods: the instance is passed as the first argument on each
        /// call.
        /// </summary>
        public static System.Action<TerrainComp, bool> Save;
        public static System.Action<TerrainComp, Vector3, Vector3, TerrainOp.Settings> PaintCleared;
        public static System.Action<TerrainOp> OnPlaced;

        public static AccessTools.FieldRef<Player, GameObject> PlacementGhost;
        public static AccessTools.FieldRef<Player, bool> AltPlace;
        public static System.Action<Player, bool> UpdatePlacementGhost;

        /// <summary>
        /// Each lookup throws on a missing member, so one failure stops Init and Plugin.Awake's
        /// catch takes over.
        /// </summary>
        public static void Init()
        {
            TerrainView = AccessTools.FieldRefAccess<TerrainComp, ZNetView>("m_nview");
            TerrainMap = AccessTools.FieldRefAccess<TerrainComp, Heightmap>("m_hmap");
            TerrainInitialized = AccessTools.FieldRefAccess<TerrainComp, bool>("m_initialized");
            TerrainWidth = AccessTools.FieldRefAccess<TerrainComp, int>("m_width");
            LevelDelta = AccessTools.FieldRefAccess<TerrainComp, float[]>("m_levelDelta");
            SmoothDelta = AccessTools.FieldRefAccess<TerrainComp, float[]>("m_smoothDelta");
            ModifiedHeight = AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedHeight");
            Operations = AccessTools.FieldRefAccess<TerrainComp, int>("m_operations");
            LastOpPoint = AccessTools.FieldRefAccess<TerrainComp, Vector3>("m_lastOpPoint");
            LastOpRadius = AccessTools.FieldRefAccess<TerrainComp, float>("m_lastOpRadius");
            PaintMask = AccessTools.FieldRefAccess<TerrainComp, Color[]>("m_paintMask");
            ModifiedPaint = AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedPaint");
            Save = Method<System.Action<TerrainComp, bool>>(typeof(TerrainComp), "Save", typeof(bool));
            PaintCleared = Method<System.Action<TerrainComp, Vector3, Vector3, TerrainOp.Settings>>(
                typeof(TerrainComp), "PaintCleared", typeof(Vector3), typeof(Vector3), typeof(TerrainOp.Settings));
            OnPlaced = Method<System.Action<TerrainOp>>(typeof(TerrainOp), "OnPlaced");

            PlacementGhost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
            AltPlace = AccessTools.FieldRefAccess<Player, bool>("m_altPlace");
            UpdatePlacementGhost = Method<System.Action<Player, bool>>(typeof(Player), "UpdatePlacementGhost", typeof(bool));
        }

        /// <summary>
        /// The parameter types pick the overload. A null lookup becomes a MissingMethodException,
        /// so a bad name fails at startup rather than as a null delegate during a hoe swing.
        /// </summary>
        private static T Method<T>(System.Type type, string name, params System.Type[] parameters) where T : System.Delegate
        {
            return AccessTools.MethodDelegate<T>(
                AccessTools.Method(type, name, parameters) ?? throw new System.MissingMethodException(type.Name, name));
        }
    }

    /// <summary>
    /// Shares the freshly made terrain between players: one modified heightmap per client, so a strip is applied everywhere the way vanilla's
    /// own per-click edits are, and saved into the world by the owner's TerrainComp.
    /// </summary>
    internal static class Grading
    {
        /// <summary>
        /// Sent by Send and registered by Register under the same name on each TerrainComp's view.
        /// </summary>
        private const string RpcName = "cysalia.betterpaths.Grade";
        /// <summary>
        /// Written as the first int of every package. OnGrade drops any package whose first int
        /// differs.
        /// </summary>
        private const int DataVersion = 2;
        /// <summary>
        /// Largest height change, in meters, either way from the ground's base. For example, with a
        /// base of 10 the graded height stays within 2 to 18.
        /// </summary>
        private const float MaxChange = 8f;
        /// <summary>
        /// Meters between paint samples along a strip. For example, a 6 m strip gets CeilToInt(6 /
        /// 0.75) = 8 intervals, so 9 paint points.
        /// </summary>
        private const float PaintSpacing = 0.75f;

        /// <summary>
        /// Snapshot of one apply pass: the heights and the base heights it limited against, each
        /// (width+1)² long when it matches its map.
        /// </summary>
        private sealed class Ground
        {
            public float[] Heights;
            public float[] LimitBase;
        }

        /// <summary>
        /// Weak keys let a destroyed TerrainComp drop its snapshot along with it.
        /// </summary>
        private static readonly ConditionalWeakTable<TerrainComp, Ground> grounds = new ConditionalWeakTable<TerrainComp, Ground>();
        /// <summary>
        /// Each of these two flags lets its warning log only once per session.
        /// </summary>
        private static bool warnedBadStrip;
        private static bool warnedNoPaint;

        /// <summary>
        /// Keeps the ground, and the edit that belongs to it, before an apply pass, so a strip keeps passing through at full force no matter how
        /// many passes have rewritten the same spot since.
        /// </summary>
        public static void RememberGround(TerrainComp comp, List<float> heights, float[] limitBase)
        {
            // A mismatched pair is not stored; Apply then reads the live heightmap instead.
            if (heights == null || limitBase == null || heights.Count != limitBase.Length) return;

            Ground g = grounds.GetValue(comp, _ => new Ground());
            // Arrays are reused while the size holds and reallocated only when it changes.
            if (g.Heights == null || g.Heights.Length != heights.Count)
            {
                g.Heights = new float[heights.Count];
                g.LimitBase = new float[heights.Count];
            }
            // Copied, so later edits to the pass's list leave the snapshot as it was.
            heights.CopyTo(g.Heights);
            limitBase.CopyTo(g.LimitBase, 0);
        }

        /// <summary>
        /// Sends the strip to the owner of every heightmap it reaches into. Builds exist per heightmap, so one next to the edge of a heightmap
        /// alone would leave the others out.
        /// </summary>
        public static void Send(Strip strip)
        {
            var maps = new List<Heightmap>();
            // Collects the heightmaps within Reach of the strip's center. The rectangle test below
            // narrows them to the ones the strip's bounds overlap.
            Heightmap.FindHeightmap(strip.Center, strip.Reach, maps);
            strip.Bounds(out var lo, out var hi);
            foreach (var map in maps)
            {
                // Half of the map's side in world meters. Bounds gives lo and hi as Vector2, with
                // y holding world z, which is why y is compared with c.z.
                float half = map.m_width * map.m_scale * 0.5f;
                var c = map.transform.position;
                if (hi.x < c.x - half || lo.x > c.x + half || hi.y < c.z - half || lo.y > c.z + half) continue;
                // Makes sure the map has a TerrainComp, so a map nobody has edited yet still
                // receives the strip.
                ZNetView view = Access.TerrainView(map.GetAndCreateTerrainCompiler());
                if (view == null || !view.IsValid()) continue;

                // The version goes first and the strip after it, the order in which OnGrade reads
                // them back.
                var pkg = new ZPackage();
                pkg.Write(DataVersion);
                strip.Write(pkg);
                view.InvokeRPC(RpcName, pkg);
            }
        }

        /// <summary>
        /// Runs from the TerrainComp Awake postfix. A component without a view gets no handler and
        /// never grades.
        /// </summary>
        public static void Register(TerrainComp comp)
        {
            ZNetView view = Access.TerrainView(comp);
            if (view != null)
                view.Register<ZPackage>(RpcName, (sender, pkg) => OnGrade(comp, pkg));
        }

        /// <summary>
        /// Every client may receive the call, but only the owner applies it. One client writes the
        /// deltas and saves them into the world.
        /// </summary>
        private static void OnGrade(TerrainComp comp, ZPackage pkg)
        {
            if (comp == null) return;
            ZNetView view = Access.TerrainView(comp);
            if (!view.IsValid() || !view.IsOwner()) return;
            // Before initialization the delta arrays Apply writes into are not ready.
            if (!Access.TerrainInitialized(comp)) return;

            Strip strip;
            // A truncated or garbled package throws while reading; that is logged and dropped
            // rather than left to propagate.
            try
            {
                int version = pkg.ReadInt();
                if (version != DataVersion)
                {
                    Plugin.Log.LogWarning($"Got a path in format {version}, this version reads {DataVersion}; ignored. " +
                                          "Everyone needs the same Better Paths.");
                    return;
                }
                strip = Strip.Read(pkg);
            }
            catch (System.Exception)
            {
                Plugin.Log.LogWarning("Ignored a malformed path message.");
                return;
            }

            // Rejects strips that fail Strip's own limit check, logging only the first one.
            if (!strip.IsSane())
            {
                if (!warnedBadStrip)
                {
                    warnedBadStrip = true;
                    Plugin.Log.LogWarning($"Ignored a path outside this server's limits ({strip.Length:0.#} m long, {strip.HalfWidth * 2f:0.#} m wide).");
                }
                return;
            }
            Apply(comp, strip);
        }

        private static void Apply(TerrainComp comp, Strip strip)
        {
            Heightmap map = Access.TerrainMap(comp);
            int width = Access.TerrainWidth(comp);
            // Vertices per side. Every array here is indexed z * size + x.
            int size = width + 1;
            float scale = map.m_scale;
            float[] level = Access.LevelDelta(comp);
            float[] smooth = Access.SmoothDelta(comp);
            bool[] modified = Access.ModifiedHeight(comp);
            grounds.TryGetValue(comp, out Ground ground);
            // A snapshot taken for a different map size is ignored rather than indexed out of
            // range.
            if (ground != null && ground.Heights.Length != size * size) ground = null;

            Vector3 origin = map.transform.position;
            strip.Bounds(out var lo, out var hi);
            // The strip's bounds become a vertex range, clamped to 0..width so partial overlaps
            // stay inside the arrays.
            map.WorldToVertex(new Vector3(lo.x, 0f, lo.y), out int minX, out int minZ);
            map.WorldToVertex(new Vector3(hi.x, 0f, hi.y), out int maxX, out int maxZ);
            minX = Mathf.Max(minX, 0); minZ = Mathf.Max(minZ, 0);
            maxX = Mathf.Min(maxX, width); maxZ = Mathf.Min(maxZ, width);

            int graded = 0;
            // A paint-only strip is painted by its own pass below, and leaves the ground exactly as it found it.
            for (int z = minZ; z <= maxZ && !strip.PaintOnly; z++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    // Vertex position in the world: the map is centered on its origin. For
                    // example, with width 64 and scale 1, vertex 0 sits 32 m to the origin's
                    // negative side.
                    float wx = origin.x + (x - width * 0.5f) * scale;
                    float wz = origin.z + (z - width * 0.5f) * scale;
                    // Weight reports false for vertices outside the strip. Otherwise w is the
                    // blend toward the target height and height is that target in world space.
                    if (!strip.Weight(wx, wz, out float w, out float height)) continue;

                    int i = z * size + x;
                    // Ground without this component's edits: the snapshot if one exists, else the
                    // rendered height minus the level and smooth deltas.
                    float now = ground != null ? ground.Heights[i]
                        : map.GetHeight(x, z) - level[i] - smooth[i];
                    float targetBase = ground != null ? ground.LimitBase[i] : now;
                    // Never pull the ground further than a normal dig, or the grading fights it back.
                    float lowest = targetBase - MaxChange;
                    float highest = targetBase + MaxChange;
                    // Clamps the current edited height, blends it toward the target (made
                    // map-local by subtracting origin.y) by w, then clamps again. For example,
                    // with now 10, level 1, target 20 and w 1, the blend gives 20, which clamps to
                    // 18, so level becomes 8.
                    float wanted = Mathf.Clamp(Mathf.Lerp(Mathf.Clamp(now + level[i] + smooth[i], lowest, highest), height - origin.y, w), lowest, highest);
                    // The whole change moves into level, and zeroing smooth keeps older smoothing
                    // from adding on top of it.
                    level[i] = wanted - now;
                    smooth[i] = 0f;
                    modified[i] = true;
                    graded++;
                }
            }

            int painted = 0;
            // Paved road strips only repaint the ground that is already a path.
            if (strip.PaintOnly && Settings.PaveOnlyPaths.Value)
            {
                // Writes the paint mask directly and counts changed cells instead of using paint
                // ops.
                painted = PaintOverPath(comp, map, strip, Settings.PaintMargin.Value);
            }
            // Pads take their paint once; a strip is painted along its own length, like a digging tool scraping grass.
            else if (strip.Paint != default)
            {
                // The paint type comes from the TerrainOp settings of the strip's prefab. When no
                // op is found, the height grading above still stands.
                if (ObjectDB.instance != null && ObjectDB.instance.TryGetTerrainOp(strip.PaintPrefabHash, out TerrainOp op))
                {
                    map.m_doLateUpdate = 1;
                    var paint = PaintSettings(op.m_settings, strip.HalfWidth + Settings.PaintMargin.Value);
                    // A pad paints once at its end. A strip paints samples + 1 points from Start
                    // to End.
                    int samples = strip.IsPad ? 0 : Mathf.CeilToInt(strip.Length / PaintSpacing);
                    for (int i = 0; i <= samples; i++)
                    {
                        Vector3 at = samples == 0 ? strip.End : Vector3.Lerp(strip.Start, strip.End, i / (float)samples);
                        // Skips points whose paint circle, widened by one vertex spacing, misses
                        // this map.
                        if (!map.IsPointInside(at, paint.m_paintRadius + scale)) continue;

                        Access.PaintCleared(comp, at, Vector3.zero, paint);
                        painted++;
                    }
                }
                else if (!warnedNoPaint)
                {
                    warnedNoPaint = true;
                    Plugin.Log.LogWarning($"No paint settings for prefab hash {strip.PaintPrefabHash}; paths are graded but not painted.");
                }
            }

            // When nothing changed, no operation is counted and nothing is saved.
            if (graded == 0 && painted == 0) return;
            // Bumps the op count and records the affected area, as an edit is recorded, then saves
            // the deltas.
            Access.Operations(comp) += 1;
            Access.LastOpPoint(comp) = strip.Center;
            Access.LastOpRadius(comp) = strip.Reach;
            Access.Save(comp, false);

            // Pokes the heightmap to rebuild with the new deltas and clears the grass over the
            // strip's reach.
            map.Poke(1, false);
            if (ClutterSystem.instance != null) ClutterSystem.instance.ResetGrass(strip.Center, strip.Reach);
        }

        /// <summary>
        /// What a paved road strip does when it should only repave: stone goes down only where dirt or an earlier path is already there, a mask
        /// entry at a time, never touching the height. The mask is saved into the world and drawn by the shader, so no heightmap rebuild is needed.
        /// </summary>
        private static int PaintOverPath(TerrainComp comp, Heightmap map, Strip strip, float margin)
        {
            Color[] mask = Access.PaintMask(comp);
            bool[] modified = Access.ModifiedPaint(comp);
            int size = Access.TerrainWidth(comp) + 1;
            // Mask cells are centered half a spacing off the vertices, hence the + 0.5 below.
            int half = size / 2;
            float scale = map.m_scale;
            Vector3 origin = map.transform.position;
            float limit = strip.HalfWidth + margin;
            Color pave = Heightmap.m_paintMaskPaved;

            // A pad uses End for both points, so the length is 0 and t stays 0, which makes
            // distance a plain radius from End.
            Vector2 a = new Vector2(strip.IsPad ? strip.End.x : strip.Start.x, strip.IsPad ? strip.End.z : strip.Start.z);
            Vector2 b = new Vector2(strip.End.x, strip.End.z);
            Vector2 along = b - a;
            float lengthSq = along.sqrMagnitude;
            int painted = 0;

            for (int z = 0; z < size; z++)
            {
                for (int x = 0; x < size; x++)
                {
                    int i = z * size + x;
                    // Guards against a mask shorter than size².
                    if (i >= mask.Length) continue;

                    Vector2 here = new Vector2(origin.x + (x - half + 0.5f) * scale, origin.z + (z - half + 0.5f) * scale);
                    // Projects the cell onto the segment and clamps it to the ends, so the ends
                    // are rounded caps.
                    float t = lengthSq > 1e-6f ? Mathf.Clamp01(Vector2.Dot(here - a, along) / lengthSq) : 0f;
                    float distance = Vector2.Distance(here, a + along * t);
                    if (distance > limit) continue;

                    Color had = mask[i];
                    // Only dirt or earlier paving takes the stone; grass is left alone.
                    if (Mathf.Max(had.r, had.b) <= 0.5f) continue;

                    // A soft falloff keeps the edge of the paved ribbon from showing a hard step.
                    float amount = Mathf.Pow(1f - distance / limit, 0.1f);
                    var next = new Color(
                        Mathf.Lerp(had.r, pave.r, amount),
                        Mathf.Lerp(had.g, pave.g, amount),
                        Mathf.Lerp(had.b, pave.b, amount),
                        had.a);
                    // Unchanged cells are not counted. That way Apply saves only when some cell
                    // changed.
                    if (next == had) continue;

                    mask[i] = next;
                    modified[i] = true;
                    painted++;
                }
            }
            return painted;
        }

        /// <summary>
        /// Keeps only the paint type and half offset from the tool's own op. The radius and full
        /// strength are set here, with the height check and height factors turned off, so the op
        /// only paints.
        /// </summary>
        private static TerrainOp.Settings PaintSettings(TerrainOp.Settings vanilla, float radius) => new TerrainOp.Settings
        {
            m_paintCleared = true,
            m_paintType = vanilla.m_paintType,
            m_paintRadius = radius,
            m_paintStrength = 1f,
            m_paintExp = 0.1f,
            m_paintCurve = null,
            m_paintHeightCheck = false,
            m_addMedianMax = 0f,
            m_centerMultiplicationFactor = 0f,
            m_pointMultiplicationFactor = 0f,
            m_halfOffset = vanilla.m_halfOffset
        };
    }
}
