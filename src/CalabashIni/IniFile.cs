using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CalabashIni
{
    /// <summary>
    /// ini文件读写（托管实现）
    /// </summary>
    public class IniFile
    {
        private string path;

        public IniFile(string path)
        {
            this.path = path;
        }

        public string ReadString(string section, string key, string defaultValue, string encoding = "UTF-8")
        {
            List<string> lines = ReadLines(encoding);
            int index = FindKey(lines, section, key);
            if (index < 0)
            {
                return defaultValue;
            }
            return lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
        }

        public void WriteString(string section, string key, string value, string encoding = "UTF-8")
        {
            List<string> lines = ReadLines(encoding);
            string line = key + "=" + value;
            int index = FindKey(lines, section, key);
            if (index >= 0)
            {
                lines[index] = line;
            }
            else
            {
                int start = lines.FindIndex(l => IsSection(l.Trim(), section));
                if (start < 0)
                {
                    lines.Add("[" + section + "]");
                    lines.Add(line);
                }
                else
                {
                    int end = start + 1;
                    while (end < lines.Count && !lines[end].Trim().StartsWith("["))
                    {
                        end++;
                    }
                    lines.Insert(end, line);
                }
            }
            File.WriteAllLines(path, lines, Encoding.GetEncoding(encoding));
        }

        private List<string> ReadLines(string encoding)
        {
            if (!File.Exists(path))
            {
                return new List<string>();
            }
            return new List<string>(File.ReadAllLines(path, Encoding.GetEncoding(encoding)));
        }

        /// <summary>
        /// 找到节中键所在的行，没有返回-1
        /// </summary>
        private static int FindKey(List<string> lines, string section, string key)
        {
            bool inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string l = lines[i].Trim();
                if (l.StartsWith("[") && l.EndsWith("]"))
                {
                    inSection = IsSection(l, section);
                }
                else if (inSection && l.IndexOf('=') > 0 && string.Equals(l.Substring(0, l.IndexOf('=')).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// 去掉空白的一行是否为该节的节头，节名不分大小写
        /// </summary>
        private static bool IsSection(string l, string section)
        {
            return l.StartsWith("[") && l.EndsWith("]") && string.Equals(l.Substring(1, l.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
        }
    }
}
