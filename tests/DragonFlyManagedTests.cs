/*
 * Exercises DragonFlyManaged through its public calls. A shared helper fills low- and
 * high-resolution points and normals and triangulates. One test checks the counts, geometry,
 * winding and densities of that output. Another checks that a failing run replaces the output with
 * an error and empty results. The last two check that a second Dispose does not throw and that
 * some static defaults have fixed values.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using LanlaZa.cpu;
using LanlaZa.cpu.error;
using LanlaZa.SurfaceReconstruction;
using Xunit;

public class DragonFlyManagedTests
{
    /// <summary>
    /// Two points in one deepest cell and two hi-res points in others, in a cube of side 4:
    /// cells of 0.125, so triangles with corners 0.0625 from their centres.
    /// </summary>
    internal static ErrorCodeManaged TriangulateSamples(DragonFlyManaged dragonFly)
    {
        // Each Allocate call returns the address of a buffer for two samples, which Marshal.Copy
        // fills with six floats, two xyz triples.
        Marshal.Copy(new float[] { 0, 0, 0, 0.1f, 0.1f, 0 }, 0, dragonFly.AllocatePoints(2), 6);
        Marshal.Copy(new float[] { 0, 0, 1, 0, 0, 1 }, 0, dragonFly.AllocateNormals(2), 6);
        Marshal.Copy(new float[] { 1, 1, 1, 4, 4, 4 }, 0, dragonFly.AllocatePointsHiRes(2), 6);
        Marshal.Copy(new float[] { 1, 0, 0, 0, 1, 0 }, 0, dragonFly.AllocateNormalsHiRes(2), 6);
        return dragonFly.Triangulate();
    }

    [Fact]
    public void Triangulate_GivesOneTrianglePerOccupiedCell()
    {
        using var dragonFly = new DragonFlyManaged();
        Assert.Equal(ErrorCodeManaged.Success, TriangulateSamples(dragonFly));

        var vertexOutput = dragonFly.GetOutputVertices();
        var faceOutput = dragonFly.GetOutputFaces();
        var densityOutput = dragonFly.GetOutputDensities();
        // The samples span 0 to 4, so 32 cells per axis are 0.125 wide: (0,0,0) and (0.1,0.1,0)
        // share cell (0,0,0), (1,1,1) falls in (8,8,8) and (4,4,4) is clamped into (31,31,31),
        // giving 3 faces of 3 vertices.
        Assert.Equal(9, vertexOutput.Item2);
        Assert.Equal(3, faceOutput.Item2);
        Assert.Equal(9, densityOutput.Item2);

        var vertices = new float[27];
        var faces = new int[9];
        var densities = new float[9];
        Marshal.Copy(vertexOutput.Item1, vertices, 0, 27);
        Marshal.Copy(faceOutput.Item1, faces, 0, 9);
        Marshal.Copy(densityOutput.Item1, densities, 0, 9);

        // Only the first face is checked; it belongs to the two-sample cell, whose centre is their
        // mean (0.05, 0.05, 0).
        var corners = faces.Take(3).Select(i => new Vector3(vertices[3 * i], vertices[3 * i + 1], vertices[3 * i + 2])).ToArray();
        var centre = (corners[0] + corners[1] + corners[2]) / 3;
        Assert.True(Vector3.Distance(new Vector3(0.05f, 0.05f, 0), centre) < 1e-5f);
        Assert.All(corners, corner => Assert.Equal(0.0625f, Vector3.Distance(centre, corner), 5));
        // A positive z for the edge cross product means the corners wind counter-clockwise seen
        // from +z, the direction of that cell's summed normals (0,0,2).
        Assert.True(Vector3.Cross(corners[1] - corners[0], corners[2] - corners[0]).Z > 0);
        // Each vertex carries its cell's sample count: 2 for the first cell's three corners, 1 for
        // the other six.
        Assert.Equal(new float[] { 2, 2, 2, 1, 1, 1, 1, 1, 1 }, densities);
    }

    [Fact]
    public void Triangulate_WithoutSamples_FailsAndReplacesTheOutput()
    {
        using var dragonFly = new DragonFlyManaged();
        TriangulateSamples(dragonFly);
        Assert.Equal(string.Empty, dragonFly.GetLastError());

        // Zero-length buffers for all four inputs keep the counts equal, so the run fails for lack
        // of samples rather than for mismatched normals.
        dragonFly.AllocatePoints(0);
        dragonFly.AllocateNormals(0);
        dragonFly.AllocatePointsHiRes(0);
        dragonFly.AllocateNormalsHiRes(0);

        Assert.Equal(ErrorCodeManaged.NoSamples, dragonFly.Triangulate());
        Assert.NotEmpty(dragonFly.GetLastError());
        // The failed run must also drop the earlier run's 9 vertices and its statistics.
        Assert.Equal(0, dragonFly.GetOutputVertices().Item2);
        Assert.Empty(dragonFly.GetStatisticsData().OctreeConstructionStatisticsList);
    }

    [Fact]
    public void Dispose_Twice_DoesNothing()
    {
        var dragonFly = new DragonFlyManaged();
        TriangulateSamples(dragonFly);
        dragonFly.Dispose();
        // The test passes as long as neither call throws.
        dragonFly.Dispose();
    }

    [Fact]
    public void ProfilingIsOff_AndFeatureDetectionHasStandardDefaults()
    {
        Assert.False(DragonFlyManaged.ProfilingEnabled());
        Assert.Equal(string.Empty, DragonFlyManaged.GetProfilingOutput());
        Assert.Equal(500, FeatureDetectionSettings.GetDefault().MaximalPointsPerMm3);
    }
}
