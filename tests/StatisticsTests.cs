/*
 * Checks the managed statistics types in three ways. They are read from a real run through
 * GetStatisticsData and built from a hand-made native structure. Their value semantics are also
 * tested: Copy must produce an equal but separate object, and Equals and GetHashCode must agree,
 * including when lists are null.
 */
using LanlaZa.cpu;
using LanlaZa.Shared.Managed.Statistics;
using Xunit;

public class StatisticsTests
{
    [Fact]
    public void GetStatisticsData_ReadsTheRun_AndItsCopyIsEqualButIndependent()
    {
        using var dragonFly = new DragonFlyManaged();
        DragonFlyManagedTests.TriangulateSamples(dragonFly);

        var statistics = dragonFly.GetStatisticsData();
        var octree = Assert.Single(statistics.OctreeConstructionStatisticsList);
        Assert.Empty(statistics.LinearSystemSolutionStatisticsList);
        // With cells (0,0,0), (0,0,0), (8,8,8) and (31,31,31), shifting right by 5 leaves one node
        // and by 4 leaves (0,0,0) and (1,1,1). From a shift of 3 down to none the three cells stay
        // distinct.
        Assert.Equal(new ulong[] { 1, 2, 3, 3, 3, 3 }, octree.OctreeNodesPerDepth);
        Assert.Equal(new[] { "Input", "Octree cells", "Output" }, octree.MemoryProbes.Select(probe => probe.Descriptor));
        // 96 bytes is 4 samples times a point and a normal of 12 bytes each.
        Assert.Equal(96UL, octree.MemoryProbes[0].MemoryUsed);
        // The peak is expected to be exactly the sum of the input, octree and output probes.
        Assert.Equal(octree.PeakMemoryUsage, (ulong)octree.MemoryProbes.Sum(probe => (long)probe.MemoryUsed));

        var copy = statistics.Copy();
        Assert.Equal(statistics, copy);
        Assert.Equal(statistics.GetHashCode(), copy.GetHashCode());

        // Changing the copy's deepest count to 4 must leave the original's 3, so the copy needs
        // its own lists, not shared ones.
        copy.OctreeConstructionStatisticsList[0].OctreeNodesPerDepth[5] = 4;
        Assert.NotEqual(statistics, copy);
        Assert.Equal(3UL, octree.OctreeNodesPerDepth[5]);
    }

    [Fact]
    public unsafe void NativeConstructor_ReadsLinearSystemEntries()
    {
        // fixed pins the string so the probe can point at its characters for the whole block. The
        // entry, probe and native struct are locals on the stack, so the constructor must read
        // them before the block ends.
        fixed (char* descriptor = "Solver")
        {
            var probe = new LanlaZa.Shared.Statistics.MemoryProbe { Descriptor = descriptor, MemoryUsed = 64 };
            var entry = new LanlaZa.Shared.Statistics.LinearSystemSolutionStatistics();
            entry.Base.Succeeded = true;
            entry.Base.PeakMemoryUsage = 64;
            // A one-element vector pointing at a local stands in for native memory; it is never
            // freed.
            entry.Base.MemoryProbes = new NativeVector<LanlaZa.Shared.Statistics.MemoryProbe> { start = &probe, count = 1 };
            var native = new LanlaZa.Shared.Statistics.SurfaceReconstructionCpuStatistics { ContainerVersion = 3 };
            native.LinearSystemSolutionStatisticsList = new NativeVector<LanlaZa.Shared.Statistics.LinearSystemSolutionStatistics> { start = &entry, count = 1 };

            var statistics = new SurfaceReconstructionCpuStatistics(&native);

            Assert.Empty(statistics.OctreeConstructionStatisticsList);
            var linearSystem = Assert.Single(statistics.LinearSystemSolutionStatisticsList);
            Assert.True(linearSystem.Succeeded);
            Assert.Equal(64UL, linearSystem.PeakMemoryUsage);
            var managedProbe = Assert.Single(linearSystem.MemoryProbes);
            Assert.Equal("Solver", managedProbe.Descriptor);
            Assert.Equal(64UL, managedProbe.MemoryUsed);
        }
    }

    [Fact]
    public void ConstraintsComputationStatistics_Copy_IsEqualAndIndependent()
    {
        var statistics = new ConstraintsComputationStatistics { Succeeded = true };
        statistics.MemoryProbes = new List<MemoryProbe> { new MemoryProbe { Descriptor = "Constraints", MemoryUsed = 8 } };

        var copy = statistics.Copy();
        Assert.IsType<ConstraintsComputationStatistics>(copy);
        Assert.Equal(statistics, copy);

        // Adding to the copy's list must not reach the original, which keeps its single probe.
        copy.MemoryProbes.Add(new MemoryProbe { Descriptor = "More", MemoryUsed = 1 });
        Assert.Single(statistics.MemoryProbes);
        Assert.NotEqual(statistics, copy);
    }

    [Fact]
    public void Equals_HoldsANullListEqualOnlyToANullList()
    {
        // Two instances leave OctreeNodesPerDepth null and the third sets an empty list. The test
        // expects two null lists to compare equal with equal hashes, and a null list to differ
        // from an empty one in both directions.
        var withoutNodes = new OctreeConstructionStatistics(new BaseStatistics { MemoryProbes = new List<MemoryProbe>() });
        var alsoWithoutNodes = new OctreeConstructionStatistics(new BaseStatistics { MemoryProbes = new List<MemoryProbe>() });
        var withNodes = new OctreeConstructionStatistics(new BaseStatistics { MemoryProbes = new List<MemoryProbe>() }) { OctreeNodesPerDepth = new List<ulong>() };

        Assert.Equal(withoutNodes, alsoWithoutNodes);
        Assert.Equal(withoutNodes.GetHashCode(), alsoWithoutNodes.GetHashCode());
        Assert.NotEqual(withoutNodes, withNodes);
        Assert.NotEqual(withNodes, withoutNodes);
    }
}
