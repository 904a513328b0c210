/*
 * Managed snapshot of the statistics from one native CPU reconstruction run. It holds a container
 * version, a module version string, and one entry per octree construction and per linear system
 * solution. The native constructor copies everything out of native memory. Clone and Copy build
 * new list entries through each entry's Copy. Equals and GetHashCode look only at the two lists.
 */
using System;
using System.Collections.Generic;

namespace LanlaZa.cpu
{
    public class SurfaceReconstructionCpuStatistics : ICloneable
    {
        public int ContainerVersion;
        public List<LanlaZa.Shared.Managed.Statistics.OctreeConstructionStatistics> OctreeConstructionStatisticsList;
        public List<LanlaZa.Shared.Managed.Statistics.LinearSystemSolutionStatistics> LinearSystemSolutionStatisticsList;
        public string ModuleVersion;

        /// <summary>
        /// Leaves both lists null, so Clone, Equals and GetHashCode need them set first.
        /// </summary>
        public SurfaceReconstructionCpuStatistics()
        {
        }

        /// <summary>
        /// Reads the native statistics of a run. Both lists are filled, never null.
        /// </summary>
        public unsafe SurfaceReconstructionCpuStatistics(LanlaZa.Shared.Statistics.SurfaceReconstructionCpuStatistics* statistics)
        {
            ContainerVersion = statistics->ContainerVersion;
            ModuleVersion = new string(statistics->ModuleVersion);

            OctreeConstructionStatisticsList = new List<LanlaZa.Shared.Managed.Statistics.OctreeConstructionStatistics>();
            for (var i = 0; i < statistics->OctreeConstructionStatisticsList.Size(); i++)
            {
                // Pointer arithmetic steps to the i-th native octree entry, and the cast reads it
                // through its base layout.
                var octree = statistics->OctreeConstructionStatisticsList.start + i;
                var baseStatistics = new LanlaZa.Shared.Managed.Statistics.BaseStatistics((LanlaZa.Shared.Statistics.BaseStatistics*)octree);
                // The copy constructor takes the base fields and a new probe list but no node
                // counts, which the loop below copies depth by depth.
                var octreeStatistics = new LanlaZa.Shared.Managed.Statistics.OctreeConstructionStatistics(baseStatistics);
                octreeStatistics.OctreeNodesPerDepth = new List<UInt64>();
                for (var depth = 0; depth < octree->OctreeNodesPerDepth.Size(); depth++)
                    octreeStatistics.OctreeNodesPerDepth.Add(octree->OctreeNodesPerDepth.start[depth]);
                OctreeConstructionStatisticsList.Add(octreeStatistics);
            }

            LinearSystemSolutionStatisticsList = new List<LanlaZa.Shared.Managed.Statistics.LinearSystemSolutionStatistics>();
            for (var i = 0; i < statistics->LinearSystemSolutionStatisticsList.Size(); i++)
                LinearSystemSolutionStatisticsList.Add(new LanlaZa.Shared.Managed.Statistics.LinearSystemSolutionStatistics(statistics->LinearSystemSolutionStatisticsList.start + i));
        }

        /// <summary>
        /// Each entry is replaced by its own Copy, so the new lists hold new statistics objects;
        /// their MemoryProbe objects and strings are still shared with the source.
        /// </summary>
        public virtual object Clone()
        {
            var statistics = new SurfaceReconstructionCpuStatistics();
            statistics.ContainerVersion = ContainerVersion;
            statistics.ModuleVersion = ModuleVersion;

            statistics.OctreeConstructionStatisticsList = new List<LanlaZa.Shared.Managed.Statistics.OctreeConstructionStatistics>();
            statistics.LinearSystemSolutionStatisticsList = new List<LanlaZa.Shared.Managed.Statistics.LinearSystemSolutionStatistics>();

            foreach (var stat in OctreeConstructionStatisticsList)
                statistics.OctreeConstructionStatisticsList.Add(stat.Copy());

            foreach (var linearSystem in LinearSystemSolutionStatisticsList)
                statistics.LinearSystemSolutionStatisticsList.Add(linearSystem.Copy());

            return statistics;
        }

        public SurfaceReconstructionCpuStatistics Copy()
        {
            return (SurfaceReconstructionCpuStatistics)Clone();
        }

        /// <summary>
        /// ContainerVersion and ModuleVersion are not compared, so runs that differ only in these
        /// compare equal; GetHashCode ignores them too, which keeps the two consistent.
        /// </summary>
        public override bool Equals(object obj)
        {
            var statistics = obj as SurfaceReconstructionCpuStatistics;
            return (statistics != null &&
                    this.OctreeConstructionStatisticsList.IsEqualList(statistics.OctreeConstructionStatisticsList) &&
                    this.LinearSystemSolutionStatisticsList.IsEqualList(statistics.LinearSystemSolutionStatisticsList));
        }

        public override int GetHashCode()
        {
            // For example, an octree-list hash h becomes (h * 397) ^ the linear-system list hash.
            int hashCode = OctreeConstructionStatisticsList.GetListHashCode();
            hashCode = (hashCode * 397) ^ LinearSystemSolutionStatisticsList.GetListHashCode();

            return hashCode;
        }
    }
}
