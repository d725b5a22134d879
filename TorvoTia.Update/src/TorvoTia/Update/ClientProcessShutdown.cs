/*
 * Finds and stops running client executables whose file path lies under a configured install root.
 * Candidates come from a fixed list of process names, and each one is matched by its main module
 * path. A match is asked to close its main window and given eight seconds, then killed and given
 * eight more. Afterwards a fresh scan must find no managed process left, otherwise the call
 * throws. The labels of the closed processes are returned.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace TorvoTia.Update;

public static class ClientProcessShutdown {
    /// <summary>
    /// The names carry no extension. They serve both as process names for lookup and as file names
    /// matched case-insensitively.
    /// </summary>
    static readonly string[] Executables = ["Matrix", "Generator", "Clsbld", "Admin", "MailScan", "Localizer", "UpgradeDB"];

    /// <summary>
    /// Returns true only for a fully qualified .exe path whose name is on the list and that lies
    /// inside one of the roots.
    /// </summary>
    public static bool IsManagedExecutable(string path, IEnumerable<string> installRoots) {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) return false;
        string full = Path.GetFullPath(path), name = Path.GetFileNameWithoutExtension(full);
        if (!Path.GetExtension(full).Equals(".exe", StringComparison.OrdinalIgnoreCase) || !Executables.Contains(name, StringComparer.OrdinalIgnoreCase)) return false;
        foreach (string rootText in installRoots) {
            if (string.IsNullOrWhiteSpace(rootText) || !Path.IsPathFullyQualified(rootText)) continue;
            // Appending a separator makes the prefix test match whole directories. With root
            // C:\App, C:\App\Matrix.exe matches but C:\AppOld\Matrix.exe does not.
            string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootText)) + Path.DirectorySeparatorChar;
            if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// This is a read-only scan. It throws instead of skipping when a process's module path cannot
    /// be read, such as when access is denied.
    /// </summary>
    public static IReadOnlyList<string> GetCurrentManagedProcesses(IEnumerable<string> roots) { var matches = new List<string>(); foreach (string name in Executables) foreach (Process process in Process.GetProcessesByName(name)) using (process) { if (process.HasExited) continue; string path; try { path = process.MainModule?.FileName ?? ""; } catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { throw new InvalidOperationException("Cannot verify running КлиК process identity: " + name, ex); } if (IsManagedExecutable(path, roots)) matches.Add(name + " (PID " + process.Id + ")"); } return matches; }

    public static async Task<IReadOnlyList<string>> CloseForUpdateAsync(IReadOnlyCollection<string> installRoots, CancellationToken ct = default) {
        // At least one configured root must exist; the other roots may be missing.
        if (installRoots.Count == 0 || !installRoots.Any(Directory.Exists)) throw new InvalidOperationException("Configure an existing КлиК installation root before closing processes");
        var closed = new List<string>();
        foreach (string name in Executables) foreach (Process process in Process.GetProcessesByName(name)) using (process) {
            ct.ThrowIfCancellationRequested();
            if (process.HasExited) continue;
            string path;
            DateTime startUtc;
            try { path = process.MainModule?.FileName ?? ""; startUtc = process.StartTime.ToUniversalTime(); }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { throw new InvalidOperationException("Cannot verify process before forced shutdown: " + name, ex); }
            if (!IsManagedExecutable(path, installRoots)) continue;
            string label = Path.GetFileName(path) + " PID=" + process.Id;
            if (process.StartTime.ToUniversalTime() != startUtc) throw new InvalidOperationException("Process identity changed before shutdown: " + label);
            try {
                // Windowless processes get no close request and simply wait out the graceful
                // period before the kill.
                if (process.MainWindowHandle != IntPtr.Zero) process.CloseMainWindow();
                using var graceful = CancellationTokenSource.CreateLinkedTokenSource(ct); graceful.CancelAfter(TimeSpan.FromSeconds(8));
                // Only the eight-second timeout is swallowed, which leads on to the kill.
                // Cancellation from the caller's token still propagates.
                try { await process.WaitForExitAsync(graceful.Token); } catch (OperationCanceledException) when (!ct.IsCancellationRequested) {}
                if (!process.HasExited) {
                    if (process.StartTime.ToUniversalTime() != startUtc) throw new InvalidOperationException("Process identity changed before force kill: " + label);
                    // Kill(false) ends this process only, not its child processes.
                    process.Kill(false);
                    using var forced = CancellationTokenSource.CreateLinkedTokenSource(ct); forced.CancelAfter(TimeSpan.FromSeconds(8));
                    // A timeout here propagates as OperationCanceledException, which the catch
                    // below does not wrap.
                    await process.WaitForExitAsync(forced.Token);
                }
                if (!process.HasExited) throw new InvalidOperationException("КлиК process did not close: " + label);
                closed.Add(label);
            } catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { throw new InvalidOperationException("Failed to close КлиК process " + label, ex); }
        }
        // This scan catches processes that started during the loop or were missed by it.
        var remaining = GetCurrentManagedProcesses(installRoots); if (remaining.Count > 0) throw new InvalidOperationException("КлиК был запущен снова либо не завершён: " + string.Join(", ", remaining));
        return closed;
    }
}
