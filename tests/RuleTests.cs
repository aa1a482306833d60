/*
 * Unit tests of the pure rules in LansaZo.Core, called directly without running game frames:
 * size-list parsing and index clamping, operation combinations and selection, stone and
 * fill-volume costs, soft levelling on a height grid, mode cycling for each tool, the forester
 * decision, and the naming and choice of pickaxe digs.
 */
using System.Linq;
using LansaZo.Core;
using Xunit;

namespace LansaZo.Tests
{
    public class RuleTests
    {
        [Fact]
        public void SizeListDropsGarbageRangeAndExtrasAndFallsBack()
        {
            float[] fallback = { 2f, 4f };
            // "x" and the empty entry are not numbers and 9 is above the 8 limit, so seven values
            // remain; the result is capped at six and 7 is dropped.
            Assert.True(SizeList.TryParse("1, x, 9, 2.5,,3,4,5,6,7", fallback, 1f, 8f, out float[] sizes));
            Assert.Equal(new[] { 1f, 2.5f, 3f, 4f, 5f, 6f }, sizes);
            // "0,25" gives 0 and 25, both outside 0.25–2, so nothing is left and parsing fails.
            Assert.False(SizeList.TryParse("0,25", fallback, 0.25f, 2f, out sizes));
            Assert.Equal(fallback, sizes);
            // The fallback comes back as a copy, not as the caller's array.
            Assert.NotSame(fallback, sizes);
            // An index is clamped into 0..count−1: −1 becomes 0, and 5 with count 3 becomes 2.
            Assert.Equal(new[] { 0, 2 }, new[] { SizeList.Clamp(-1, 3), SizeList.Clamp(5, 3) });
            Assert.Equal(2f, HoeCost.StaminaFactor(new[] { 1f, 2f }, 4));
        }

        [Fact]
        public void CombinationsAreUniqueAndSelectionMatchesThem()
        {
            var names = HoeOps.Combinations(HoeLists.Default).Select(s => s.Name).ToList();
            // The default lists give 27 combinations, all with distinct names.
            Assert.Equal(27, names.Count);
            Assert.Equal(names.Count, names.Distinct().Count());
            // Here the level list holds 2 twice, and the third and fifth lists are null.
            var twice = new HoeLists(new[] { 2f, 2f, 20f }, null, null, new[] { 1f }, null);
            // The duplicate 2 yields one name, 20 comes out as 800, and each size gets a sharp and
            // a soft variant.
            Assert.Equal(new[] { "ElralixHoe_Level_200_sharp", "ElralixHoe_Level_200_soft", "ElralixHoe_Level_800_sharp", "ElralixHoe_Level_800_soft" },
                HoeOps.Combinations(twice).Where(s => s.Op == HoeOp.Level).Select(s => s.Name).OrderBy(n => n));

            var sizes = new SizeSelection();
            // Stepping the raise slot by 5 with 3 entries clamps to the last index.
            sizes.Step(SizeSlot.RaiseStep, 5, 3);
            Assert.Equal("ElralixHoe_Raise_100_100", HoeOps.Select(HoeOp.Raise, HoeLists.Default, sizes, true).Name);
            // The path list in twice is null, and selection still yields Path_100.
            Assert.Equal("ElralixHoe_Path_100", HoeOps.Select(HoeOp.Path, twice, sizes, true).Name);
            // Whatever the flags, the selected name is always one of the generated combinations.
            Assert.Contains(HoeOps.Select(HoeOp.Pave, HoeLists.Default, sizes, false).Name, names);
        }

        [Fact]
        public void StoneCostsGrowWithSize()
        {
            Assert.Equal(2, HoeOps.Stones(HoeOpSpec.Make(HoeOp.Raise, 2f, 0.5f, false), 2, 1));
            // Doubling both raise sizes raises the cost from 2 to 16 stones.
            Assert.Equal(16, HoeOps.Stones(HoeOpSpec.Make(HoeOp.Raise, 4f, 1f, false), 2, 1));
            // A rate of 0 makes the same raise free.
            Assert.Equal(0, HoeOps.Stones(HoeOpSpec.Make(HoeOp.Raise, 4f, 1f, false), 0, 1));
            Assert.Equal(3, HoeOps.Stones(HoeOpSpec.Make(HoeOp.Pave, 4f, 0f, false), 2, 1));
            Assert.Equal(9, HoeOps.Stones(HoeOpSpec.Make(HoeOp.PaveCover, 8f, 0f, false), 2, 1));
            // Levelling costs no stones.
            Assert.Equal(0, HoeOps.Stones(HoeOpSpec.Make(HoeOp.Level, 8f, 0f, false), 2, 1));
            // A levelling radius of 8 maps to stamina index 2 in the default lists.
            Assert.Equal(2, HoeOps.StaminaIndex(HoeOpSpec.Make(HoeOp.Level, 8f, 0f, false), HoeLists.Default));
        }

        [Fact]
        public void FillVolumeCountsRaisedCellsUpToTheLimit()
        {
            // Every cell reports ground at 0 and the given fill limit, so only the limit varies.
            float Flat(float limit) => HoeVolume.Raise(1f, 2f, 2f, 1f, 1f, (int dx, int dz, out float h, out float max) =>
            {
                h = 0f;
                max = limit;
                return true;
            });
            Assert.Equal(13f, Flat(10f), 3);
            // Lowering the limit from 10 to 0.5 halves the volume from 13 to 6.5.
            Assert.Equal(6.5f, Flat(0.5f), 3);
            // A negative first argument yields no volume.
            Assert.Equal(0f, HoeVolume.Raise(-1f, 1f, 2f, 1f, 1f, (int dx, int dz, out float h, out float max) => { h = 0f; max = 8f; return true; }));
            Assert.Equal(5, HoeVolume.Stones(2, 13f));
            Assert.Equal(0, HoeVolume.Stones(2, 1.5f));
            // 1.5 units of volume cost no stone but 1.6 cost one, so the cost rounds at a
            // threshold between the two.
            Assert.Equal(1, HoeVolume.Stones(2, 1.6f));
        }

        [Fact]
        public void SoftLevelIsFlatInsideBlendsAndLeavesOutsideWithinTheLimit()
        {
            // An 11 × 11 vertex grid whose ground height is 4 plus the level and smooth deltas
            // stored per vertex.
            const int verts = 11;
            float[] level = new float[verts * verts], smooth = new float[verts * verts];
            bool[] modified = new bool[verts * verts];
            float Height(int x, int z) => 4f + level[z * verts + x] + smooth[z * verts + x];
            // Levelling to 0 around vertex (5, 5): flat up to 2 vertices out, blended at 3,
            // untouched at 4.
            SoftLevel.Apply(verts, 5, 5, 0f, 2f, 4f, 1f, Height, level, smooth, modified);
            Assert.Equal(0f, Height(5, 5));
            Assert.Equal(0f, Height(7, 5));
            Assert.InRange(Height(8, 5), 0.1f, 3.9f);
            Assert.Equal(4f, Height(9, 5));
            // The untouched vertex is not marked modified either.
            Assert.False(modified[5 * verts + 9]);

            SoftLevel.Apply(verts, 5, 5, -20f, 2f, 4f, 1f, Height, level, smooth, modified);
            // A target 24 below the ground only moves the level delta by MaxDelta.
            Assert.Equal(-SoftLevel.MaxDelta, level[5 * verts + 5]);
        }

        [Fact]
        public void ModeCyclesSkipWhatIsNotAllowed()
        {
            var pickaxe = new PickaxeState();
            // Without wide allowed the pickaxe goes Normal → NoDig → Normal; with it allowed,
            // Normal → WideDig → NoDig.
            Assert.Equal(new[] { PickaxeMode.NoDig, PickaxeMode.Normal, PickaxeMode.WideDig, PickaxeMode.NoDig },
                new[] { pickaxe.CycleMode(false), pickaxe.CycleMode(false), pickaxe.CycleMode(true), pickaxe.CycleMode(true) });

            var axe = new AxeState();
            string Next(bool uproot, bool careful)
            {
                axe.CycleMode(uproot, careful);
                return (axe.Uproot ? "U" : "") + (axe.Careful ? "C" : "");
            }
            // With both axe modes allowed the cycle is none → U → C → UC → none.
            Assert.Equal(new[] { "U", "C", "UC", "" }, new[] { Next(true, true), Next(true, true), Next(true, true), Next(true, true) });
            // With only careful allowed it toggles C; with only uproot allowed it toggles U.
            Assert.Equal(new[] { "C", "", "U", "" }, new[] { Next(false, true), Next(false, true), Next(true, false), Next(true, false) });

            var hoe = new HoeState();
            // The hoe reports no mode change when it has none to offer, and toggles when it has.
            Assert.False(hoe.CycleMode(false));
            Assert.True(hoe.CycleMode(true));
        }

        [Fact]
        public void ForesterPlantsOnlyWhenUprootedWithASeed()
        {
            // Planting needs all three flags true and a count above 0; with only the third flag
            // false the answer is NeedUproot.
            Assert.Equal(ForesterAction.Plant, ForesterRule.Decide(true, true, true, 1));
            Assert.Equal(ForesterAction.NeedUproot, ForesterRule.Decide(true, true, false, 1));
            Assert.Equal(ForesterAction.Nothing, ForesterRule.Decide(true, true, true, 0));
            Assert.Equal(ForesterAction.Nothing, ForesterRule.Decide(false, true, true, 1));
            Assert.Equal(ForesterAction.Nothing, ForesterRule.Decide(true, false, true, 1));
        }

        [Fact]
        public void WideDigNameRoundTripsAndModePicksTheDig()
        {
            Assert.True(PickaxeTerrain.TryParseDig(PickaxeTerrain.DigName(2.75f), out float radius));
            Assert.Equal(2.75f, radius);
            Assert.False(PickaxeTerrain.TryParseDig("digg_v3", out _));
            // The vanilla dig name does not parse, nor does a wide name with trailing characters.
            Assert.False(PickaxeTerrain.TryParseDig(PickaxeTerrain.DigName(1f) + "x", out _));
            Assert.Equal(TerrainAction.None, PickaxeTerrain.For(PickaxeMode.NoDig, 3f));
            // Wide mode with radius 0 falls back to the vanilla dig.
            Assert.Equal(TerrainAction.Vanilla, PickaxeTerrain.For(PickaxeMode.WideDig, 0f));
            Assert.Equal(TerrainAction.Wide, PickaxeTerrain.For(PickaxeMode.WideDig, 3f));
            // Equal positions give no direction to fall away in.
            Assert.False(FallDirection.TryAway(1f, 1f, 1f, 1f, out _, out _));
        }
    }
}
