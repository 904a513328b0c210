// Reads oriented points, one "x y z nx ny nz" a line, reconstructs a surface and prints it as OBJ.
using System.Globalization;
using System.Runtime.InteropServices;
using LanlaZa.cpu;
using LanlaZa.cpu.error;
using LanlaZa.Shared.Managed.Statistics;

// Parses every non-blank line into floats with the invariant culture, copies the first three
// values of line i into the point buffer and the next three into the normal buffer, then runs
// Triangulate. On failure it writes the error to standard error and exits with 1; on success it
// prints octree statistics and memory probes as '#' lines, then 'v' and 'f' records. The using
// declaration disposes the instance when the program ends.
var samples = File.ReadAllLines(args[0])
    .Where(line => line.Trim().Length > 0)
    .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(value => float.Parse(value, CultureInfo.InvariantCulture)).ToArray())
    .ToArray();

using var dragonFly = new DragonFlyManaged();
var points = dragonFly.AllocatePoints(samples.Length);
var normals = dragonFly.AllocateNormals(samples.Length);
for (var i = 0; i < samples.Length; i++)
{
    // Points and normals are packed as three floats each, so sample i starts 12 * i bytes into
    // each buffer; a line with fewer than six values makes the second copy throw, and values past
    // the sixth are ignored.
    Marshal.Copy(samples[i], 0, points + 3 * sizeof(float) * i, 3);
    Marshal.Copy(samples[i], 3, normals + 3 * sizeof(float) * i, 3);
}

if (dragonFly.Triangulate() != ErrorCodeManaged.Success)
{
    Console.Error.WriteLine(dragonFly.GetLastError());
    return 1;
}

var statistics = dragonFly.GetStatisticsData();
foreach (var octree in statistics.OctreeConstructionStatisticsList)
    Console.WriteLine("# octree nodes per depth: " + string.Join(" ", octree.OctreeNodesPerDepth));
// Both lists are taken as BaseStatistics so one loop reaches the probes of octree and
// linear-system entries alike.
foreach (var probe in statistics.OctreeConstructionStatisticsList.Concat<BaseStatistics>(statistics.LinearSystemSolutionStatisticsList).SelectMany(entry => entry.MemoryProbes))
    Console.WriteLine($"# memory probe {probe.Descriptor}: {probe.MemoryUsed} bytes");

var (vertexAddress, vertexCount) = dragonFly.GetOutputVertices();
var vertices = new float[3 * vertexCount];
Marshal.Copy(vertexAddress, vertices, 0, vertices.Length);
for (var i = 0; i < vertexCount; i++)
    Console.WriteLine(FormattableString.Invariant($"v {vertices[3 * i]} {vertices[3 * i + 1]} {vertices[3 * i + 2]}"));

var (faceAddress, faceCount) = dragonFly.GetOutputFaces();
var faces = new int[3 * faceCount];
Marshal.Copy(faceAddress, faces, 0, faces.Length);
// OBJ face indices count from 1, so each 0-based index has 1 added.
for (var i = 0; i < faceCount; i++)
    Console.WriteLine($"f {faces[3 * i] + 1} {faces[3 * i + 1] + 1} {faces[3 * i + 2] + 1}");

return 0;
