/*
 * Holds one file of a duplicate group with a user-settable Marked flag; the name, folder and text
 * properties are all derived from Path, Size and Modified.
 */
using System.IO;

namespace Metla.Core;
public sealed class DupFile : Observable {
    public string Path { get; init; } = "";
    public long Size { get; init; }
    public DateTime Modified { get; init; }
    public int Group { get; init; }
    public string GroupTitle { get; init; } = "";
    public string Name => System.IO.Path.GetFileName(Path);
    public string Folder => System.IO.Path.GetDirectoryName(Path) ?? "";
    public string SizeText => Fmt.Size(Size);
    public string DateText => Fmt.Date(Modified);
    bool _marked;
    public bool Marked { get => _marked; set => Set(ref _marked, value); }
}
