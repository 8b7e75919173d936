/*
 * Checks that a path names an existing .exe file and throws ExecutableException otherwise;
 * EnsureValid only delegates to EnsureExists.
 */
using SybeZo.DeskLink.Exceptions;
using System.IO;
using System.Text.RegularExpressions;

namespace SybeZo.DeskLink.Support
{
    static class Executable
    {
        public static void EnsureValid(string path)
        {
            EnsureExists(path);
        }

        public static void EnsureExists(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ExecutableException();
            }

            // Requires an absolute drive path such as C:\Apps\tool.exe ending in lowercase .exe;
            // relative and UNC paths fail.
            if (!Regex.IsMatch(path, @"^[a-zA-Z]:\\(?:[^\\/:*?""<>|\r\n]+\\)*[^\\/:*?""<>|\r\n]+\.exe$"))
            {
                throw new ExecutableException();
            }

            if (!File.Exists(path))
            {
                throw new ExecutableException();
            }
        }
    }
}
