/*
 * Builds the installed-module list by starting from the configured entries and overwriting them
 * with versions read from file version resources in each existing install root.
 */
namespace TorvoTia.Update;
using System.Diagnostics;
public static class ModuleInventory {
    /// <summary>
    /// Keys are module ids and values are file paths relative to an install root.
    /// </summary>
    static readonly IReadOnlyDictionary<string,string> Known = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){["generator"]="Generator.exe",["matrix"]="Matrix.exe",["clsbld"]="Clsbld.exe",["admin"]="Admin.exe",["mailscan"]="MailScan.exe",["localizer"]="Localizer.exe",["upgradedb"]="UpgradeDB.exe",["evclisvc"]="EvCliSvc\\evclisvc.exe",["frwebsrv"]="WebReportSrv\\frwebsrv.exe",["iclick"]="IClick.dll"};
    public static IReadOnlyList<InstalledModule> Resolve(UpdateConfig config) {
        // ToDictionary throws if the config repeats an id, ignoring case.
        var modules = config.InstalledModules.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        foreach (string root in config.InstallRoots) if (!string.IsNullOrWhiteSpace(root) && Path.IsPathFullyQualified(root) && Directory.Exists(root)) foreach (var e in Known) {
            // For example, file version 5.2.0.1234 gives Version "5.2.0" and Build 1234. Negative
            // parts are clamped to 0.
            string file = Path.Combine(root, e.Value); if (!File.Exists(file)) continue; var v = FileVersionInfo.GetVersionInfo(file); int[] parts = {Math.Max(0,v.FileMajorPart),Math.Max(0,v.FileMinorPart),Math.Max(0,v.FileBuildPart)};
            // A file whose major, minor and build parts are all zero is skipped, so the configured
            // entry stays. For the same id, a later root overrides an earlier one.
            if (parts.All(x => x == 0)) continue; long revision = Math.Max(0, v.FilePrivatePart); modules[e.Key] = new InstalledModule { Id = e.Key, Version = string.Join('.', parts), Build = revision };
        }
        return modules.Values.ToArray();
    }
}
