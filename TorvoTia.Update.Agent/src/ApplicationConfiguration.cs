using System.Windows.Forms;
namespace TorvoTia.Update.Agent;

/// <summary>
/// Application-wide Windows Forms settings, applied once before any form is created.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
