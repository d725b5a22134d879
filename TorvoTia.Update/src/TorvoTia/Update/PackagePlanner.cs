namespace TorvoTia.Update;
public sealed class PackageGroup {
    public required string Filename { get; init; }
    public required string Sha256 { get; init; }
    public required long Size { get; init; }
    public required IReadOnlyList<ModuleRelease> Modules { get; init; }
    public string Description => string.Join(", ", Modules.Select(m => m.Id + " " + m.Version + " / " + m.Build));
}
public static class PackagePlanner {
    /// <summary>Groups modules by their publisher's exact MSI filename. The filename chosen by the publisher
    /// is the identity of its bundled payload; the local install root is not used as a key.</summary>
    public static IReadOnlyList<PackageGroup> Group(IEnumerable<ModuleRelease> releases) {
        // Filenames are compared ignoring case.
        var groups = releases.GroupBy(x => x.Package, StringComparer.OrdinalIgnoreCase).ToArray();
        foreach (var g in groups) {
            // Hash case is ignored, so "ab12" and "AB12" count as one hash. Size must also match
            // across the group.
            string[] hashes = g.Select(m => m.Sha256.ToUpperInvariant()).Distinct().ToArray(); long[] sizes = g.Select(m => m.Size).Distinct().ToArray();
            if (hashes.Length != 1 || sizes.Length != 1) throw new InvalidDataException("One MSI filename maps to incompatible versions");
        }
        // The group keeps the first entry's hash as written, including its original case.
        return groups.Select(g => new PackageGroup { Filename = g.Key, Sha256 = g.First().Sha256, Size = g.First().Size, Modules = g.ToArray() }).ToArray();
    }
}
