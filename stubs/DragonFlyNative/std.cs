// Stand-in for the native CPU surface-reconstruction DLL, which this repository does not hold. It
// keeps the calls that DragonFlyManaged makes and does a plain reconstruction: one triangle for each
// occupied cell at the deepest level of a fixed-depth octree around the samples.
using System;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using LanlaZa.Shared.Statistics;

/// <summary>
/// Unmanaged memory holding count elements of T.
/// </summary>
public unsafe struct NativeVector<T> where T : unmanaged
{
    public T* start;
    public int count;

    public IntPtr Begin() { return new IntPtr(start); }

    public int Size() { return count; }

    /// <summary>
    /// Frees what the vector holds and gives it room for count elements.
    /// </summary>
    public void Resize(int count)
    {
        // Resize drops the elements already held and leaves the new memory uninitialised, unlike
        // std::vector::resize, which keeps existing elements and value-initialises added ones.
        Free();
        start = (T*)Marshal.AllocHGlobal(count * sizeof(T));
        this.count = count;
    }

    public void Free()
    {
        Marshal.FreeHGlobal(new IntPtr(start));
        start = null;
        count = 0;
    }
}

/// <summary>
/// Three 0-based vertex indices, counter-clockwise seen from the surface's normal.
/// </summary>
public struct Triangle
{
    public int A;
    public int B;
    public int C;
}

/// <summary>
/// The reconstruction instance: its input, its output and the last run's error and statistics.
/// </summary>
public unsafe struct DragonFly
{
    public NativeVector<Vector3> Points;
    public NativeVector<Vector3> Normals;
    public NativeVector<Vector3> PointsHiRes;
    public NativeVector<Vector3> NormalsHiRes;
    public NativeVector<Vector3> Vertices;
    public NativeVector<Triangle> Faces;
    public NativeVector<float> Densities;
    public char* ErrorMessage;
    public SurfaceReconstructionCpuStatistics Statistics;
}

public static unsafe class std
{
    private enum Error
    {
        Success = 0,
        NoSamples = 1,
        NormalsCountMismatch = 2
    }

    private const int Depth = 5;

    public static void* New(int size) { return (void*)Marshal.AllocHGlobal(size); }

    public static void Delete(void* memory, int size) { Marshal.FreeHGlobal(new IntPtr(memory)); }

    public static DragonFly* DragonFlyConstruct(DragonFly* instance) { *instance = default; return instance; }

    public static void DragonFlyDestroy(DragonFly* instance)
    {
        ClearOutput(instance);
        instance->Points.Free();
        instance->Normals.Free();
        instance->PointsHiRes.Free();
        instance->NormalsHiRes.Free();
    }

    public static NativeVector<Vector3>* DragonFlyAllocPoints(DragonFly* instance, int count) { instance->Points.Resize(count); return &instance->Points; }

    public static NativeVector<Vector3>* DragonFlyAllocNormals(DragonFly* instance, int count) { instance->Normals.Resize(count); return &instance->Normals; }

    public static NativeVector<Vector3>* DragonFlyAllocPointsHiRes(DragonFly* instance, int count) { instance->PointsHiRes.Resize(count); return &instance->PointsHiRes; }

    public static NativeVector<Vector3>* DragonFlyAllocNormalsHiRes(DragonFly* instance, int count) { instance->NormalsHiRes.Resize(count); return &instance->NormalsHiRes; }

    public static NativeVector<Vector3>* DragonFlyGetVertices(DragonFly* instance) { return &instance->Vertices; }

    public static NativeVector<Triangle>* DragonFlyGetFaces(DragonFly* instance) { return &instance->Faces; }

    public static NativeVector<float>* DragonFlyGetDensities(DragonFly* instance) { return &instance->Densities; }

    public static char* DragonFlyErrorMessage(DragonFly* instance) { return instance->ErrorMessage; }

    public static SurfaceReconstructionCpuStatistics* DragonFlyStatistics(DragonFly* instance) { return &instance->Statistics; }

    public static int DragonFlyTriangulate(DragonFly* instance)
    {
        ClearOutput(instance);
        if (instance->Points.count != instance->Normals.count || instance->PointsHiRes.count != instance->NormalsHiRes.count)
            return Fail(instance, Error.NormalsCountMismatch, "The number of normals differs from the number of points.");
        if (instance->Points.count + instance->PointsHiRes.count == 0)
            return Fail(instance, Error.NoSamples, "No points were given.");

        var points = Read(instance->Points).Concat(Read(instance->PointsHiRes)).ToArray();
        var normals = Read(instance->Normals).Concat(Read(instance->NormalsHiRes)).ToArray();

        // The octree's cube is centred on the samples' bounding box.
        var min = points.Aggregate(Vector3.Min);
        var max = points.Aggregate(Vector3.Max);
        var side = Math.Max(max.X - min.X, Math.Max(max.Y - min.Y, max.Z - min.Z));
        if (side == 0)
            side = 1;
        var origin = (min + max - new Vector3(side)) / 2;
        var cellsPerAxis = 1 << Depth;
        var cellSize = side / cellsPerAxis;
        var leaves = points.Select(point =>
        {
            var cell = Vector3.Min((point - origin) / cellSize, new Vector3(cellsPerAxis - 1));
            return ((int)cell.X, (int)cell.Y, (int)cell.Z);
        }).ToArray();

        // Each octree cell is held as its three integer coordinates.
        var nodesPerDepth = new ulong[Depth + 1];
        var octreeBytes = 0UL;
        for (var depth = 0; depth <= Depth; depth++)
        {
            var shift = Depth - depth;
            nodesPerDepth[depth] = (ulong)leaves.Select(leaf => (leaf.Item1 >> shift, leaf.Item2 >> shift, leaf.Item3 >> shift)).Distinct().Count();
            octreeBytes += nodesPerDepth[depth] * 3 * sizeof(int);
        }

        var cells = Enumerable.Range(0, points.Length).GroupBy(i => leaves[i]).ToArray();
        instance->Vertices.Resize(3 * cells.Length);
        instance->Densities.Resize(3 * cells.Length);
        instance->Faces.Resize(cells.Length);
        for (var f = 0; f < cells.Length; f++)
        {
            var samples = cells[f].Count();
            var centre = cells[f].Aggregate(Vector3.Zero, (sum, i) => sum + points[i]) / samples;
            var normal = Vector3.Normalize(cells[f].Aggregate(Vector3.Zero, (sum, i) => sum + normals[i]));
            // u and v span the plane, with u x v = normal, so increasing angles wind counter-clockwise.
            var u = Vector3.Normalize(Vector3.Cross(Math.Abs(normal.X) < 0.9f ? Vector3.UnitX : Vector3.UnitY, normal));
            var v = Vector3.Cross(normal, u);
            for (var k = 0; k < 3; k++)
            {
                var angle = 2 * MathF.PI * k / 3;
                instance->Vertices.start[3 * f + k] = centre + cellSize / 2 * (MathF.Cos(angle) * u + MathF.Sin(angle) * v);
                instance->Densities.start[3 * f + k] = samples;
            }
            instance->Faces.start[f] = new Triangle { A = 3 * f, B = 3 * f + 1, C = 3 * f + 2 };
        }

        var inputBytes = (ulong)(2 * points.Length * sizeof(Vector3));
        var outputBytes = (ulong)(instance->Vertices.count * sizeof(Vector3) + instance->Faces.count * sizeof(Triangle) + instance->Densities.count * sizeof(float));

        var statistics = &instance->Statistics;
        statistics->ContainerVersion = 3;
        statistics->ModuleVersion = (char*)Marshal.StringToHGlobalUni(typeof(std).Assembly.GetName().Version.ToString());
        statistics->OctreeConstructionStatisticsList.Resize(1);
        var octree = statistics->OctreeConstructionStatisticsList.start;
        *octree = default;
        octree->Base.Succeeded = true;
        octree->Base.TotalMemorySize = (ulong)GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        octree->Base.PeakMemoryUsage = inputBytes + octreeBytes + outputBytes;
        octree->Base.MemoryProbes.Resize(3);
        octree->Base.MemoryProbes.start[0] = Probe("Input", inputBytes);
        octree->Base.MemoryProbes.start[1] = Probe("Octree cells", octreeBytes);
        octree->Base.MemoryProbes.start[2] = Probe("Output", outputBytes);
        octree->OctreeNodesPerDepth.Resize(nodesPerDepth.Length);
        nodesPerDepth.CopyTo(new Span<ulong>(octree->OctreeNodesPerDepth.start, nodesPerDepth.Length));

        return (int)Error.Success;
    }

    private static Vector3[] Read(NativeVector<Vector3> vector) { return new Span<Vector3>(vector.start, vector.count).ToArray(); }

    private static MemoryProbe Probe(string descriptor, ulong bytes)
    {
        return new MemoryProbe { Descriptor = (char*)Marshal.StringToHGlobalUni(descriptor), MemoryUsed = bytes };
    }

    private static int Fail(DragonFly* instance, Error error, string message) { instance->ErrorMessage = (char*)Marshal.StringToHGlobalUni(message); return (int)error; }

    /// <summary>
    /// Frees the last run's output, error message and statistics.
    /// </summary>
    private static void ClearOutput(DragonFly* instance)
    {
        instance->Vertices.Free();
        instance->Faces.Free();
        instance->Densities.Free();
        Marshal.FreeHGlobal(new IntPtr(instance->ErrorMessage));
        instance->ErrorMessage = null;

        var statistics = &instance->Statistics;
        for (var i = 0; i < statistics->OctreeConstructionStatisticsList.count; i++)
        {
            var octree = statistics->OctreeConstructionStatisticsList.start + i;
            for (var p = 0; p < octree->Base.MemoryProbes.count; p++)
                Marshal.FreeHGlobal(new IntPtr(octree->Base.MemoryProbes.start[p].Descriptor));
            octree->Base.MemoryProbes.Free();
            octree->OctreeNodesPerDepth.Free();
        }
        statistics->OctreeConstructionStatisticsList.Free();
        Marshal.FreeHGlobal(new IntPtr(statistics->ModuleVersion));
        *statistics = default;
    }
}
