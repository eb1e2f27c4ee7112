using CysaLia.BetterPaths;
using UnityEngine;
using Xunit;

namespace BetterPaths.Tests
{
    public class RuleTests
    {
        // IsSane reads the settings that the plug-in binds when it wakes.
        public RuleTests() => _ = Host.WakeLog;

        // 8 m long, rising from 0 to 8, flat 1 m each side of the line, blending over 2 m more.
        private static readonly Strip Ramp = new Strip
        {
            Start = Vector3.zero, End = new Vector3(8f, 8f, 0f), HalfWidth = 1f, Blend = 2f,
            Paint = PaintMode.Dirt, PaintPrefabHash = Tools.PathenPrefab.GetStableHashCode(),
        };

        [Fact]
        public void Weight_FullInside_SmoothstepOverTheBlend_NoneBehindTheStart_RoundedPastTheEnd()
        {
            Assert.True(Ramp.Weight(4f, 0.5f, out float weight, out float height));
            Assert.Equal((1f, 4f), (weight, height));

            Assert.True(Ramp.Weight(4f, -2f, out weight, out _));
            Assert.Equal(0.5f, weight, 4);

            Assert.False(Ramp.Weight(-0.5f, 0f, out _, out _));

            Assert.True(Ramp.Weight(9f, 0f, out weight, out height));
            Assert.Equal((0.5f, 8f), (weight, height));
            // Square, this corner would lie 1.5 m into the blend; rounded, it lies 2.1 m out.
            Assert.False(Ramp.Weight(9.5f, 2.5f, out _, out _));
        }

        [Fact]
        public void IsSane_AcceptsWhatTheToolsMake_RejectsEachOutOfLimitField()
        {
            Assert.True(Ramp.IsSane());
            Assert.True((Ramp with { Paint = PaintMode.None, PaintPrefabHash = 0 }).IsSane());
            Assert.False((Ramp with { Start = new Vector3(float.NaN, 0f, 0f) }).IsSane());
            Assert.False((Ramp with { End = new Vector3(0f, float.PositiveInfinity, 0f) }).IsSane());
            Assert.False((Ramp with { HalfWidth = 0f }).IsSane());
            Assert.False((Ramp with { HalfWidth = 5.1f }).IsSane());
            Assert.False((Ramp with { Blend = -0.1f }).IsSane());
            Assert.False((Ramp with { Blend = 5.1f }).IsSane());
            Assert.False((Ramp with { End = new Vector3(Settings.MaxDistance.Value + 1.1f, 0f, 0f) }).IsSane());
            Assert.False((Ramp with { PaintOnly = true, Paint = PaintMode.None, PaintPrefabHash = 0 }).IsSane());
            Assert.False((Ramp with { PaintPrefabHash = Tools.PavedRoadPrefab.GetStableHashCode() }).IsSane());
            Assert.False((Ramp with { Paint = (PaintMode)7 }).IsSane());
        }
    }
}
