/*
 * Reports which known client process names are present, either by filtering a supplied list of
 * names or by querying running processes. It never stops anything.
 */
using System.Diagnostics;
using System.ComponentModel;
namespace TorvoTia.Update;

public static class InstallSafety {
    static readonly string[] KnownClientProcesses = ["Matrix", "Generator", "Clsbld", "Admin", "IClick", "MailScan", "Localizer", "UpgradeDB", "evclisvc", "frwebsrv"];

    /// <summary>
    /// For example, matrix, Matrix, Notepad, Admin gives Admin, matrix. Unknown names drop out,
    /// case-insensitive duplicates keep the first spelling, and the result is sorted.
    /// </summary>
    public static IReadOnlyList<string> BlockingNames(IEnumerable<string> processNames) => processNames.Where(name => KnownClientProcesses.Contains(name, StringComparer.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();

    public static IReadOnlyList<string> ActiveClientApplications() {
        var active = new List<string>();
        foreach (string name in KnownClientProcesses) {
            // When a lookup fails, the name is reported with a "(status unavailable)" suffix
            // instead of being left out.
            try { foreach (Process process in Process.GetProcessesByName(name)) using (process) if (!process.HasExited) active.Add(name); }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { active.Add(name + " (status unavailable)"); }
        }
        return active.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
}
