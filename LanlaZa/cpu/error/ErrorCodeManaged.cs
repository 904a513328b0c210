namespace LanlaZa.cpu.error
{
    /// <summary>
    /// Managed mirror of the native library's error codes, as Triangulate returns them.
    /// </summary>
    public enum ErrorCodeManaged
    {
        Success = 0,
        NoSamples = 1,
        NormalsCountMismatch = 2
    }
}
