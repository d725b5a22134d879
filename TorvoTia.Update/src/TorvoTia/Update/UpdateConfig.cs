/*
 * Holds the data shapes for the JSON config, the signed feed and the check results, plus two JSON
 * helpers. Load reads UTF-8 text using web defaults with case-insensitive names. WriteAtomic
 * serializes to a uniquely named temp file beside the target and then moves it over the target.
 */
namespace TorvoTia.Update;
using System.Text;
using System.Text.Json;
public sealed class UpdateConfig {
    public string Channel { get; set; } = "stable";
    public string ManifestLocation { get; set; } = "";
    public List<string> ManifestLocations { get; set; } = new();
    public string TrustedPublicKeyPemFile { get; set; } = "";
    public string StateDirectory { get; set; } = "";
    /// <summary>
    /// PollService uses this as its timer period in minutes, and it must be at least 1.
    /// </summary>
    public int CheckIntervalMinutes { get; set; } = 60;
    /// <summary>
    /// ModuleInventory.Resolve starts from these entries and replaces any module whose file it
    /// finds on disk.
    /// </summary>
    public List<InstalledModule> InstalledModules { get; set; } = new();
    /// <summary>Existing local КлиК installation roots managed by this update service.</summary>
    public List<string> InstallRoots { get; set; } = new();
    /// <summary>
    /// This defaults to false, so install mode refuses to run unless the config sets it to true.
    /// </summary>
    public bool AllowInteractiveInstall { get; set; }
}
/// <summary>
/// When read from disk, Version holds the first three file version parts and Build holds the
/// fourth.
/// </summary>
public sealed class InstalledModule { public string Id { get; set; } = ""; public string Version { get; set; } = "0.0.0"; public long Build { get; set; } }
public sealed class SignedEnvelope { public string Algorithm { get; set; } = ""; public string PayloadBase64 { get; set; } = ""; public string SignatureBase64 { get; set; } = ""; }
public sealed class UpdateFeed { public string Schema { get; set; } = ""; public string Channel { get; set; } = ""; public DateTimeOffset ExpiresUtc { get; set; } public List<ModuleRelease> Modules { get; set; } = new(); }
public sealed class ModuleRelease {
    public string Id { get; set; } = ""; public string Version { get; set; } = ""; public long Build { get; set; }
    public string Package { get; set; } = ""; public string Sha256 { get; set; } = ""; public long Size { get; set; }
    public string Notes { get; set; } = "";
}
public sealed class UpdateResult { public required UpdateFeed Feed { get; init; } public required IReadOnlyList<ModuleRelease> Available { get; init; } public required string Origin { get; init; } }
/// <summary>
/// Web defaults give camelCase property names on output.
/// </summary>
public static class JsonFiles { public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive=true, WriteIndented=true };
 /// <summary>
 /// Load throws InvalidDataException when the JSON deserializes to null, as the literal null does.
 /// WriteAtomic creates the directory first and then replaces the target with a single overwriting
 /// move. The finally block deletes the temp file only when it still exists, meaning the write or
 /// the move failed.
 /// </summary>
 public static T Load<T>(string path) where T: class => JsonSerializer.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8), Options) ?? throw new InvalidDataException("Empty JSON: " + path); public static void WriteAtomic<T>(string path, T value) { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!); string temp = path + "." + Guid.NewGuid().ToString("N") + ".pending"; try { File.WriteAllText(temp, JsonSerializer.Serialize(value, Options), new UTF8Encoding(false)); File.Move(temp, path, true); } finally { if (File.Exists(temp)) File.Delete(temp); } } }
