// Stand-in for Path.IsPathFullyQualified, which .NET Framework 4.8 lacks: compiled into the tray
// agent's net48 build only, with the meaning it has on newer .NET.
namespace TorvoTia.Update;

internal static class PathFullyQualified
{
    extension(Path)
    {
        /// <summary>
        /// On '/' systems a path is fully qualified when it starts with '/'. On Windows it needs a
        /// drive letter, a colon and a separator ("C:\x"), or two separators ("\\server\share").
        /// </summary>
        public static bool IsPathFullyQualified(string path)
        {
            if (Path.DirectorySeparatorChar == '/') return path.StartsWith("/", StringComparison.Ordinal);
            static bool Separator(char c) => c is '\\' or '/';
            if (path.Length < 2) return false;
            if (Separator(path[0])) return path[1] == '?' || Separator(path[1]);
            return path.Length >= 3 && path[1] == ':' && Separator(path[2]) && (path[0] is >= 'A' and <= 'Z' or >= 'a' and <= 'z');
        }
    }
}
