/*
 * Owns one native DragonFly object and routes every call through it. The constructor allocates and
 * constructs the object in native memory. The Allocate methods hand out raw pointers to native
 * buffers, and Triangulate calls the native triangulation and returns its code. The GetOutput and
 * statistics methods read native results. Dispose or the finalizer destroys and frees the object,
 * after which m_inst is null.
 */
using System;
using LanlaZa.cpu.error;
using LanlaZa.Shared.Managed.Statistics;

namespace LanlaZa.cpu
{
    // wrapper class for the CPU Surface Reconstruction DLL
    public class DragonFlyManaged : IDisposable
    {
        private unsafe DragonFly* m_inst;

        public unsafe DragonFlyManaged()
        {
            // The 312-byte block is constructed in place and freed with the same size in Dispose.
            var memory = (DragonFly*)std.New(312);
            var constructed = false;
            try
            {
                m_inst = memory != null ? std.DragonFlyConstruct(memory) : null;
                constructed = true;
            }
            finally
            {
                // Frees the block only when DragonFlyConstruct threw, so a failed construction
                // leaks no native memory; a null allocation leaves m_inst null.
                if (!constructed)
                    std.Delete(memory, 312);
            }
        }

        ~DragonFlyManaged() { this.Dispose(false); }

        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }

        /// <summary>
        /// Runs from both Dispose and the finalizer and ignores disposing, since it releases only
        /// native memory; clearing m_inst makes repeated calls do nothing.
        /// </summary>
        protected virtual unsafe void Dispose(bool disposing)
        {
            if (m_inst != null)
            {
                std.DragonFlyDestroy(m_inst);
                std.Delete(m_inst, 312);
            }
            m_inst = null;
        }

        public unsafe IntPtr AllocatePoints(int count)
        {
            // Returns the start of the native vector sized for count items; the caller writes
            // input through this raw address.
            return new IntPtr(std.DragonFlyAllocPoints(m_inst, count)->start);
        }

        public unsafe IntPtr AllocateNormals(int count)
        {
            return new IntPtr(std.DragonFlyAllocNormals(m_inst, count)->start);
        }

        public unsafe IntPtr AllocatePointsHiRes(int count)
        {
            return new IntPtr(std.DragonFlyAllocPointsHiRes(m_inst, count)->start);
        }

        public unsafe IntPtr AllocateNormalsHiRes(int count)
        {
            return new IntPtr(std.DragonFlyAllocNormalsHiRes(m_inst, count)->start);
        }

        public unsafe ErrorCodeManaged Triangulate()
        {
            return (ErrorCodeManaged) std.DragonFlyTriangulate(m_inst);
        }

        public unsafe Tuple<IntPtr, int> GetOutputVertices()
        {
            var vector = std.DragonFlyGetVertices(m_inst);
            // Pairs the first element's address with the element count; the data itself stays in
            // native memory.
            return Tuple.Create(vector->Begin(), vector->Size());
        }

        public unsafe Tuple<IntPtr, int> GetOutputFaces()
        {
            var vector = std.DragonFlyGetFaces(m_inst);
            return Tuple.Create(vector->Begin(), vector->Size());
        }

        public unsafe Tuple<IntPtr, int> GetOutputDensities()
        {
            var vector = std.DragonFlyGetDensities(m_inst);
            return Tuple.Create(vector->Begin(), vector->Size());
        }

        public unsafe string GetLastError()
        {
            return new string(std.DragonFlyErrorMessage(m_inst));
        }

        public unsafe SurfaceReconstructionCpuStatistics GetStatisticsData()
        {
            // Copies the native statistics into managed objects, so the result keeps no pointer
            // into native memory.
            return new SurfaceReconstructionCpuStatistics(std.DragonFlyStatistics(m_inst));
        }

        public static string GetProfilingOutput()
        {
            return String.Empty;
        }

        public static bool ProfilingEnabled()
        {
            return false;
        }
    }
}
