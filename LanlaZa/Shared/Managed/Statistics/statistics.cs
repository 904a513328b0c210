/*
 * Managed copies of per-stage memory and outcome statistics from native reconstruction code.
 * BaseStatistics holds the common fields and a list of named memory probes. It can be filled from
 * a native BaseStatistics pointer, from another managed instance, or field by field. The stage
 * subclasses add Copy methods on top of Clone. OctreeConstructionStatistics adds per-depth node
 * counts; the base copy paths leave these null, so its Clone sets them afterwards. Equality and
 * hashing compare field values and list contents rather than references.
 */
using System;
using System.Collections.Generic;

namespace LanlaZa.Shared.Managed.Statistics
{
    public class BaseStatistics : ICloneable
    {
        /// <summary>
        /// Part of both equality and the hash seed, so instances with different versions never
        /// compare equal.
        /// </summary>
        public int ContainerVersion = 3;
        public List<MemoryProbe> MemoryProbes;
        /// <summary>
        /// Filled only for octree construction; every BaseStatistics copy path in this class leaves
        /// it null.
        /// </summary>
        public List<UInt64> OctreeNodesPerDepth;

        public bool CudaBased;
        public bool Succeeded;
        public UInt64 TotalMemorySize;
        public UInt64 PeakMemoryUsage;

        public BaseStatistics()
        {
        }

        /// <summary>
        /// The probe list is new, but its MemoryProbe objects are shared with the source.
        /// OctreeNodesPerDepth stays null.
        /// </summary>
        public BaseStatistics(BaseStatistics statistics)
        {
            this.ContainerVersion = statistics.ContainerVersion;
            this.TotalMemorySize = statistics.TotalMemorySize;
            this.CudaBased = statistics.CudaBased;
            this.Succeeded = statistics.Succeeded;
            this.PeakMemoryUsage = statistics.PeakMemoryUsage;
            // Throws if the source's MemoryProbes is null, because the List copy constructor
            // rejects null.
            this.MemoryProbes = new List<MemoryProbe>(statistics.MemoryProbes);
        }

        /// <summary>
        /// Reads the native statistics: the probe descriptors become managed strings.
        /// ContainerVersion keeps its initializer value and OctreeNodesPerDepth stays null.
        /// </summary>
        public unsafe BaseStatistics(LanlaZa.Shared.Statistics.BaseStatistics* statistics)
        {
            this.TotalMemorySize = statistics->TotalMemorySize;
            this.CudaBased = statistics->CudaBased;
            this.Succeeded = statistics->Succeeded;
            this.PeakMemoryUsage = statistics->PeakMemoryUsage;
            this.MemoryProbes = new List<MemoryProbe>();
            for (var i = 0; i < statistics->MemoryProbes.Size(); i++)
            {
                // Each probe is copied by value into a new MemoryProbe, so the managed list keeps
                // no pointer into the native vector.
                var probe = statistics->MemoryProbes.start[i];
                this.MemoryProbes.Add(new MemoryProbe { Descriptor = new string(probe.Descriptor), MemoryUsed = probe.MemoryUsed });
            }
        }

        /// <summary>
        /// Shallow copy that returns a plain BaseStatistics with a new probe list sharing the same
        /// MemoryProbe objects, and without OctreeNodesPerDepth. Subclasses that don't override
        /// this get a BaseStatistics back, which their Copy methods then wrap.
        /// </summary>
        public virtual object Clone()
        {
            var baseStatistics = new BaseStatistics();
            baseStatistics.CudaBased = this.CudaBased;
            baseStatistics.Succeeded = this.Succeeded;
            baseStatistics.TotalMemorySize = this.TotalMemorySize;
            baseStatistics.ContainerVersion = ContainerVersion;
            baseStatistics.PeakMemoryUsage = PeakMemoryUsage;

            baseStatistics.MemoryProbes = new List<MemoryProbe>(MemoryProbes);

            return baseStatistics;
        }

        /// <summary>
        /// Because of the as-cast, any subclass instance passed as obj is compared on the base
        /// fields only.
        /// </summary>
        public override bool Equals(object obj)
        {
            var statistics = obj as BaseStatistics;
            return statistics != null &&
                   MemoryProbes.IsEqualList(statistics.MemoryProbes) &&
                   (this.ContainerVersion == statistics.ContainerVersion) &&
                   (this.CudaBased == statistics.CudaBased) &&
                   (this.Succeeded == statistics.Succeeded) &&
                   (this.TotalMemorySize == statistics.TotalMemorySize) &&
                   (this.PeakMemoryUsage == statistics.PeakMemoryUsage);
        }

        /// <summary>
        /// With ContainerVersion 3 the seed is 3, and the next step gives (3 * 397) ^ probe-list
        /// hash, that is 1191 ^ probe-list hash; each later field is mixed in the same way.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = this.ContainerVersion;
            hashCode = (hashCode * 397) ^ MemoryProbes.GetListHashCode();
            hashCode = (hashCode * 397) ^ CudaBased.GetHashCode();
            hashCode = (hashCode * 397) ^ Succeeded.GetHashCode();
            hashCode = (hashCode * 397) ^ TotalMemorySize.GetHashCode();
            hashCode = (hashCode * 397) ^ PeakMemoryUsage.GetHashCode();

            return hashCode;
        }
    }

    /// <summary>
    /// A named memory reading; two probes are equal when Descriptor and MemoryUsed both match.
    /// </summary>
    public class MemoryProbe
    {
        public string Descriptor;
        public UInt64 MemoryUsed;

        public override bool Equals(object obj)
        {
            var probe = obj as MemoryProbe;
            return (probe != null && probe.Descriptor == Descriptor && probe.MemoryUsed == MemoryUsed);
        }

        public override int GetHashCode()
        {
            // A null Descriptor hashes as 0, which matches Equals, where two null descriptors
            // compare equal.
            var hashCode = (Descriptor != null ? Descriptor.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ MemoryUsed.GetHashCode();
            return hashCode;
        }
    }

    public class ConstraintsComputationStatistics : BaseStatistics
    {
        public ConstraintsComputationStatistics()
        {
        }

        public ConstraintsComputationStatistics(BaseStatistics statistics) : base(statistics)
        {
        }

        public ConstraintsComputationStatistics Copy()
        {
            // Clone yields a plain BaseStatistics, which the copy constructor wraps, copying the
            // probe list a second time into the result.
            return new ConstraintsComputationStatistics((BaseStatistics)this.Clone());
        }
    }

    public class LinearSystemSolutionStatistics : BaseStatistics
    {
        public LinearSystemSolutionStatistics Copy()
        {
            return new LinearSystemSolutionStatistics((BaseStatistics)this.Clone());
        }

        public LinearSystemSolutionStatistics(BaseStatistics statistics) : base(statistics)
        {
        }

        /// <summary>
        /// The cast reads the native object through its base layout, so only the base fields and
        /// probes are taken.
        /// </summary>
        public unsafe LinearSystemSolutionStatistics(LanlaZa.Shared.Statistics.LinearSystemSolutionStatistics* statistics) : base((LanlaZa.Shared.Statistics.BaseStatistics*)statistics)
        {
        }
    }

    public class OctreeConstructionStatistics : BaseStatistics
    {
        public OctreeConstructionStatistics(BaseStatistics statistics) : base(statistics)
        {
        }

        public override object Clone()
        {
            // base.Clone builds a plain BaseStatistics, and the copy constructor drops the node
            // counts, so they are copied right after.
            var baseStatistics = (BaseStatistics)base.Clone();
            var octreeStatistics = new OctreeConstructionStatistics(baseStatistics);
            // Throws if OctreeNodesPerDepth is null, so it must be set before cloning.
            octreeStatistics.OctreeNodesPerDepth = new List<UInt64>(this.OctreeNodesPerDepth);

            return octreeStatistics;
        }

        public OctreeConstructionStatistics Copy()
        {
            // The cast holds because the Clone above always returns an
            // OctreeConstructionStatistics.
            return (OctreeConstructionStatistics) this.Clone();
        }

        public override bool Equals(object obj)
        {
            var baseEquals = base.Equals(obj);
            var octreeStatistics = obj as OctreeConstructionStatistics;
            var nodesEqual = true;
            // A non-octree obj makes the result false even when the base fields match.
            if (octreeStatistics == null || !OctreeNodesPerDepth.IsEqualList(octreeStatistics.OctreeNodesPerDepth))
                nodesEqual = false;

            return (baseEquals && nodesEqual);
        }

        public override int GetHashCode()
        {
            var baseHash = base.GetHashCode();
            // Multiplication binds tighter than XOR, so the base hash is multiplied by 397 and
            // then XORed with the node-list hash.
            return OctreeNodesPerDepth.GetListHashCode() ^ baseHash * 397;
        }
    }
}
