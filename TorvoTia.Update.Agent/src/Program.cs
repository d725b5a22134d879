/*
 * Starts the update agent by reading the settings file given after --config, loading it as
 * UpdateConfig and running the update window. Any failure is shown in an error box instead of
 * escaping Main.
 */
using System;
using System.IO;
using System.Windows.Forms;
namespace TorvoTia.Update.Agent;

internal static class Program
{
    [STAThread] private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        string configPath = "";
        // The loop stops one argument early, so a trailing --config with no value is ignored. If
        // the flag is repeated, the last value wins.
        for (int i = 0; i + 1 < args.Length; i++) if (args[i] == "--config") configPath = args[i + 1];
        if (string.IsNullOrWhiteSpace(configPath) || !File.Exists(configPath))
        { MessageBox.Show("Требуется --config с существующим файлом настроек.", "TorvoTia Update", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
        try
        {
            var cfg = JsonFiles.Load<UpdateConfig>(configPath);
            Application.Run(new UpdateWindow(cfg));
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "TorvoTia Update", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
}
