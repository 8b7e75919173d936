using System;
using System.Collections.Generic;
using System.IO;

namespace SybeZo.DeskLink.Support
{
    /// <summary>
    /// Reads and writes keys of a plain INI file, keeping its other sections, keys and lines.
    /// Section and key names compare without regard to case.
    /// </summary>
    class IniFile
    {
        private readonly string path;

        public IniFile(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Returns null when the section or the key is missing.
        /// </summary>
        public string Read(string section, string key)
        {
            var lines = File.ReadAllLines(path);
            int index = FindKey(lines, section, key, out _);
            return index < 0 ? null : lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
        }

        public void Write(string key, string value, string section)
        {
            var lines = new List<string>(File.Exists(path) ? File.ReadAllLines(path) : new string[0]);
            int index = FindKey(lines.ToArray(), section, key, out int sectionEnd);
            if (index >= 0)
            {
                lines[index] = key + "=" + value;
            }
            else if (sectionEnd >= 0)
            {
                lines.Insert(sectionEnd, key + "=" + value);
            }
            else
            {
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
            }

            File.WriteAllLines(path, lines);
        }

        /// <summary>
        /// Gives the line of the key in the section, or -1; sectionEnd is the line after the
        /// section's last key, or -1 when there is no such section.
        /// </summary>
        private static int FindKey(string[] lines, string section, string key, out int sectionEnd)
        {
            sectionEnd = -1;
            bool inSection = false;
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    if (inSection)
                    {
                        sectionEnd = i + 1;
                    }

                    continue;
                }

                if (!inSection || line.Length == 0 || line.StartsWith(";"))
                {
                    continue;
                }

                sectionEnd = i + 1;
                int equals = line.IndexOf('=');
                if (equals > 0 && string.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
