/*
 * Rows of the Analyze page: FolderRow for the folder table (Node is null for the "[файлы]" row),
 * SideRow for the junk, large, old, empty and type lists on the right.
 */
using Metla.Core;

namespace Metla.Pages;

public sealed class FolderRow
{
    public DirNode? Node { get; init; }
    public string Name { get; init; } = "";
    public string Path { get; init; } = "";
    public long Size { get; init; }
    public long Files { get; init; }
    public double Share { get; init; }
    public bool Muted { get; init; }
}

public sealed class SideRow
{
    public string Group { get; init; } = "";
    public string GroupHint { get; init; } = "";
    public string GroupTotal { get; init; } = "";
    public string Name { get; init; } = "";
    public string Path { get; init; } = "";
    public long Size { get; init; }
    public string Extra { get; init; } = "";
}
