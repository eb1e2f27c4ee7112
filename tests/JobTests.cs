using System;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using CysaLia.BetterPaths;
using HarmonyLib;
using UnityEngine;
using Xunit;

// Harmony patches are process-wide and the plug-in keeps static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BetterPaths.Tests
{
    // The plug-in, woken once as the loader wakes it, over a config file edited beforehand: one value
    // in range, one out of range.
    internal static class Host
    {
        public const string ConfigPath = "BepInEx/config/cysalia.betterpaths.cfg";
        public static readonly StringWriter Output = new StringWriter();
        public static readonly GameObject Loader = new GameObject("BepInEx");
        public static readonly string WakeLog;

        static Host()
        {
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText(ConfigPath, "[2 - Shape]\nPath width = 3\nPaint margin = -1\n");
            Console.SetOut(Output);
            Loader.AddComponent<Plugin>();
            WakeLog = Output.ToString();
        }
    }

    public class JobTests
    {
        private const string Pathen = "path_v2", Paved = "paved_road_v2";
        private readonly Player player;

        public JobTests()
        {
            Host.Output.GetStringBuilder().Clear();
            player = World.Build();
            Frame();
        }

        private static string Output => Host.Output.ToString();

        private static void Frame() => Host.Loader.SendMessage("Update");

        private bool Click(string tool, float x, float z, bool shift = false)
        {
            player.SetSelectedPiece(tool);
            player.AimAt(x, z);
            ZInput.SetButton("AltPlace", shift);
            bool placed = player.Click();
            ZInput.SetButton("AltPlace", false);
            return placed;
        }

        private static float Ground(float x, float z)
        {
            ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z), out float height);
            return height;
        }

        private static Color Paint(float x, float z)
        {
            var at = new Vector3(x, 0f, z);
            return Heightmap.FindHeightmap(at).GetPaint(at);
        }

        private static bool IsPaved(float x, float z) => Paint(x, z).b > 0.5f && Paint(x, z).r < 0.5f;

        private static bool IsDirt(float x, float z) => Paint(x, z) == Heightmap.m_paintMaskDirt;

        private static void WithSwitchOff(ConfigEntry<bool> entry, Action then)
        {
            entry.Value = false;
            try { then(); }
            finally { entry.Value = true; }
        }

        [Fact]
        public void Load_WritesTheConfigReadsItBackClampedAndPatches()
        {
            string config = File.ReadAllText(Host.ConfigPath);
            Assert.Equal(3, Regex.Matches(config, @"^\[", RegexOptions.Multiline).Count);
            Assert.Equal(8, Regex.Matches(config, @"^\w.* = ", RegexOptions.Multiline).Count);
            Assert.Contains("Path width = 3", config);
            Assert.Contains("Paint margin = 0\n", config);
            Assert.Equal(0f, Settings.PaintMargin.Value);
            Assert.Contains("[Info:Better Paths] Better Paths 1.1.0 ready (path width 3 m, Paved road: 1 stone per 2 m).", Host.WakeLog);
            Assert.True(Harmony.HasAnyPatches(Plugin.PluginGuid));
        }

        [Fact]
        public void Pathen_GradesAnEvenSlopeFromFeetToAimAndPaintsDirt_RefusesTooFar()
        {
            float start = Ground(0f, 0f), end = Ground(6f, 0f), far = Ground(15f, 0f);
            Assert.True(Click(Pathen, 6f, 0f));
            for (int x = 1; x < 6; x++)
            {
                Assert.Equal(Mathf.Lerp(start, end, x / 6f), Ground(x, 1f), 3);
                Assert.True(IsDirt(x, 0f));
            }

            Assert.False(Click(Pathen, 20f, 0f));
            Assert.Contains("Too far from your feet (20 m, max 8 m).", Output);
            Assert.Equal(far, Ground(15f, 0f));
            Assert.Equal(default, Paint(15f, 0f));
        }

        [Fact]
        public void PavedRoad_PaintsStoneOnlyOverPath_KeepsHeight_GhostOnGround_SavesNothingOverGrass()
        {
            player.SetItemCount(World.Stone, 20);
            Assert.True(Click(Pathen, 6f, 0f));
            player.MoveTo(3f, -8f);
            float onPath = Ground(3f, -1f), onGrass = Ground(3f, -5f);
            Assert.True(Click(Paved, 3f, 0f));
            Assert.True(IsPaved(3f, -1f));
            Assert.Equal(default, Paint(3f, -5f));
            Assert.Equal((onPath, onGrass), (Ground(3f, -1f), Ground(3f, -5f)));
            Assert.Equal(Ground(3f, 0f), Access.PlacementGhost(player).transform.position.y, 3);

            TerrainComp comp = Heightmap.FindHeightmap(new Vector3(-20f, 0f, -20f)).GetAndCreateTerrainCompiler();
            int saves = comp.Saves;
            player.MoveTo(-20f, -20f);
            Assert.True(Click(Paved, -20f, -14f));
            Assert.Equal(saves, comp.Saves);
        }

        [Fact]
        public void PavedRoadCost_StonePerMetersWithTolerance_CutBackWhenShort_FreeWhenCheatingOrKeyed()
        {
            player.SetItemCount(World.Stone, 4);
            Assert.True(Click(Paved, 4.03f, 0f));
            Assert.Equal(2, player.CountItems(World.Stone));

            Assert.True(Click(Paved, 7f, 0f));
            Assert.Contains("Out of Stone: paved 4 of 7 m", Output);
            Assert.Equal(0, player.CountItems(World.Stone));

            player.m_noPlacementCost = true;
            Assert.True(Click(Paved, 7f, 0f));
            player.m_noPlacementCost = false;
            ZoneSystem.instance.SetGlobalKey(ObjectDB.instance.GetPrefab(Paved).GetComponent<Piece>().FreeBuildKey());
            Assert.True(Click(Paved, 7f, 0f));
            Assert.Equal(0, player.CountItems(World.Stone));
        }

        [Fact]
        public void PavedRoadCost_ZeroMetersPerStoneTakesOneStonePerClick()
        {
            player.SetItemCount(World.Stone, 5);
            Settings.MetersPerStone.Value = 0f;
            try { Assert.True(Click(Paved, 7f, 0f)); }
            finally { Settings.MetersPerStone.Value = 2f; }
            Assert.Equal(4, player.CountItems(World.Stone));
        }

        [Fact]
        public void Shift_PathenIsVanilla_PavedRoadPaintsARoundPad()
        {
            float between = Ground(1.5f, 1.5f), aimed = Ground(3f, 3f);
            Assert.True(Click(Pathen, 3f, 3f, shift: true));
            Assert.Equal((between, aimed), (Ground(1.5f, 1.5f), Ground(3f, 3f)));
            Assert.True(IsDirt(3f, 3f) && IsDirt(3f, 4.8f));

            player.SetItemCount(World.Stone, 1);
            Assert.True(Click(Paved, 3f, 3f, shift: true));
            Assert.True(IsPaved(3f, 3f));
            Assert.True(IsDirt(3f, 4.8f));
            Assert.Equal(0, player.CountItems(World.Stone));
        }

        [Fact]
        public void BuildCamera_ChainsClicksIgnoringTheFeet_StartsNewPaths_DropsChainsOnSwitch()
        {
            GameCamera.instance.transform.position = new Vector3(0f, 30f, 0f);
            Frame();
            Assert.True(Click(Pathen, 10f, 0f));
            Assert.Contains("New path: clicks within 8 m connect", Output);
            Host.Output.GetStringBuilder().Clear();
            Assert.True(Click(Pathen, 16f, 0f));
            Assert.DoesNotContain("New path", Output);
            Assert.True(IsDirt(13f, 0f));

            player.MoveTo(0f, 0f);
            Frame();
            GameCamera.instance.transform.position = new Vector3(0f, 30f, 0f);
            Frame();
            Assert.True(Click(Pathen, 20f, 0f));
            Assert.Contains("New path", Output);
            Assert.Equal(default, Paint(18f, 0f));
        }

        [Fact]
        public void ProtectedGround_WardAndNoBuildRefuseTheWholeStrip()
        {
            player.SetItemCount(World.Stone, 10);
            PrivateArea.AddWard(new Vector3(5f, 0f, 0f), 1f);
            Assert.False(Click(Paved, 8f, 0f));
            Assert.Contains("$msg_privatezone", Output);
            Assert.Equal(10, player.CountItems(World.Stone));

            float inside = Ground(-4f, 0f);
            Location.AddNoBuild(new Vector3(-4f, 0f, 0f), 1f);
            Assert.False(Click(Pathen, -8f, 0f));
            Assert.Contains("$msg_nobuildzone", Output);
            Assert.Equal(inside, Ground(-4f, 0f));
        }

        [Fact]
        public void Sharing_GradesAcrossABorder_IgnoresOtherVersionsMalformedAndOutOfLimits()
        {
            player.MoveTo(-3f, 10f);
            float start = Ground(-3f, 10f), end = Ground(3f, 10f);
            Assert.True(Click(Pathen, 3f, 10f));
            Assert.Equal(Mathf.Lerp(start, end, 1f / 6f), Ground(-2f, 10f), 3);
            Assert.Equal(Mathf.Lerp(start, end, 5f / 6f), Ground(2f, 10f), 3);

            var view = Heightmap.FindHeightmap(new Vector3(2f, 0f, 10f)).GetAndCreateTerrainCompiler().GetComponent<ZNetView>();
            void Send(int version, Strip? strip)
            {
                var pkg = new ZPackage();
                pkg.Write(version);
                strip?.Write(pkg);
                view.InvokeRPC("cysalia.betterpaths.Grade", pkg);
            }
            Send(1, new Strip());
            Assert.Contains("[Warning:Better Paths] Got a path in format 1, this version reads 2; ignored.", Output);
            Send(2, null);
            Assert.Contains("[Warning:Better Paths] Ignored a malformed path message.", Output);
            var wide = new Strip { Start = new Vector3(2f, 0f, 10f), End = new Vector3(4f, 0f, 10f), HalfWidth = 50f };
            Send(2, wide);
            Send(2, wide);
            Assert.Single(Regex.Matches(Output, "outside this server's limits"));
            Assert.Equal(Mathf.Lerp(start, end, 5f / 6f), Ground(2f, 10f), 3);
        }

        [Fact]
        public void Switches_OffGiveVanillaTools()
        {
            float between = Ground(3f, 0f);
            WithSwitchOff(Settings.PathenGrades, () =>
            {
                Assert.True(Click(Pathen, 6f, 0f));
                Assert.Equal(between, Ground(3f, 0f));
                Assert.True(IsDirt(6f, 0f));
                Assert.Equal(default, Paint(3f, 0f));
            });
            WithSwitchOff(Settings.PavedRoadPaints, () =>
            {
                player.SetItemCount(World.Stone, 5);
                Assert.True(Click(Paved, 6f, 5f));
                Assert.Equal(player.transform.position.y, Access.PlacementGhost(player).transform.position.y);
                Assert.True(IsPaved(6f, 5f));
                Assert.Equal(4, player.CountItems(World.Stone));
            });
        }
    }
}
