/*
 * Pairs a file's display name with its full path.
 */
using System.IO;

namespace Bellalia;

internal sealed record TransferFile(string Name, string Path)
{
    public static TransferFile FromPath(string path) =>
        new(System.IO.Path.GetFileName(path), path);
}
