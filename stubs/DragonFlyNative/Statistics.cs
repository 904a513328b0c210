// Stand-in for the native CPU surface-reconstruction DLL: the statistics structures that it fills.
namespace LanlaZa.Shared.Statistics
{
    public unsafe struct MemoryProbe
    {
        public char* Descriptor;
        public ulong MemoryUsed;
    }

    public struct BaseStatistics
    {
        public bool CudaBased;
        public bool Succeeded;
        public ulong TotalMemorySize;
        public ulong PeakMemoryUsage;
        public NativeVector<MemoryProbe> MemoryProbes;
    }

    public struct LinearSystemSolutionStatistics
    {
        public BaseStatistics Base;
    }

    public struct OctreeConstructionStatistics
    {
        public BaseStatistics Base;
        public NativeVector<ulong> OctreeNodesPerDepth;
    }

    /// <summary>
    /// The statistics of one reconstruction run.
    /// </summary>
    public unsafe struct SurfaceReconstructionCpuStatistics
    {
        public int ContainerVersion;
        public char* ModuleVersion;
        public NativeVector<OctreeConstructionStatistics> OctreeConstructionStatisticsList;
        public NativeVector<LinearSystemSolutionStatistics> LinearSystemSolutionStatisticsList;
    }
}
