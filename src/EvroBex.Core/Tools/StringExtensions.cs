using System;
using System.IO;
using System.Reflection;

namespace EvroBex.Core.Tools
{
    public static class StringExtensions
    {
        public static string NormalizePath(this string path)
        {
            if (path.StartsWith("~/"))
            {
                // "~/" maps to the Documents folder, not the user profile.
                var homeDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                var tail = path.Substring(2);
                path = Path.Combine(homeDir, tail);
            }
            else if (path.StartsWith("./"))
            {
                // Resolves against the entry assembly's folder, not the current working directory.
                var executableDir = Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location);
                var tail = path.Substring(2);
                path = Path.Combine(executableDir, tail);
            }
            else if (path.StartsWith("file://"))
            {
                path = path.Substring("file://".Length);
            }
            return path;
        }
    }
}
