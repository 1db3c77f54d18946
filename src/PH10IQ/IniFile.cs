using System;
using System.Collections.Generic;
using System.IO;

namespace PH10IQIniFile
{
    /// <summary>
    /// Ini file read and written in managed code. Each call reads the file and writes it back, so
    /// two objects on one file see each other's writes. Section and key names compare
    /// case-insensitively.
    /// </summary>
    public class IniFile
    {
        private string path;

        public IniFile(string INIPath)
        {
            path = INIPath;
        }

        /// <summary>
        /// Writes Key=Value in the section, replacing the key's earlier value. The section, the
        /// key and the file are created where missing.
        /// </summary>
        public void IniWriteValue(string Section, string Key, string Value)
        {
            List<string> lines = ReadLines();
            int start = FindSection(lines, Section);
            if (start < 0)
            {
                lines.Add("[" + Section + "]");
                lines.Add(Key + "=" + Value);
            }
            else
            {
                int end = SectionEnd(lines, start);
                int index = FindKey(lines, start, end, Key);
                if (index < 0)
                    lines.Insert(end, Key + "=" + Value);
                else
                    lines[index] = Key + "=" + Value;
            }
            File.WriteAllLines(path, lines);
        }

        /// <summary>
        /// The key's value, or "" when the file, the section or the key is missing.
        /// </summary>
        public string IniReadValue(string Section, string Key)
        {
            List<string> lines = ReadLines();
            int start = FindSection(lines, Section);
            if (start < 0)
                return "";
            int index = FindKey(lines, start, SectionEnd(lines, start), Key);
            if (index < 0)
                return "";
            return lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
        }

        /// <summary>
        /// Removes the section with all its keys.
        /// </summary>
        public void IniDeleteSection(string Section)
        {
            List<string> lines = ReadLines();
            int start = FindSection(lines, Section);
            if (start < 0)
                return;
            lines.RemoveRange(start - 1, SectionEnd(lines, start) - start + 1);
            File.WriteAllLines(path, lines);
        }

        private List<string> ReadLines()
        {
            if (!File.Exists(path))
                return new List<string>();
            return new List<string>(File.ReadAllLines(path));
        }

        //Index of the first line after the section header, or -1
        private static int FindSection(List<string> lines, string Section)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                string name = SectionName(lines[i]);
                if (name != null && string.Equals(name, Section.Trim(), StringComparison.OrdinalIgnoreCase))
                    return i + 1;
            }
            return -1;
        }

        //Index of the next section header, or the number of lines
        private static int SectionEnd(List<string> lines, int start)
        {
            int i = start;
            while (i < lines.Count && SectionName(lines[i]) == null)
                i++;
            return i;
        }

        private static int FindKey(List<string> lines, int start, int end, string Key)
        {
            for (int i = start; i < end; i++)
            {
                int equal = lines[i].IndexOf('=');
                if (equal > 0 && string.Equals(lines[i].Substring(0, equal).Trim(), Key.Trim(), StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        private static string SectionName(string line)
        {
            string trimmed = line.Trim();
            if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                return trimmed.Substring(1, trimmed.Length - 2).Trim();
            return null;
        }
    }
}
