/*
 * Parses a key=value settings file embedded in the assembly into a static lookup shared by the
 * whole program. Load must run before Get returns configured values; until then, or if the
 * resource is missing, Get returns the caller's default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Downloader
{
    /// <summary>
    /// 读取嵌入资源 setting.ini，供整个项目使用
    /// </summary>
    public static class IniConfig
    {
        /// <summary>
        /// Keys ignore case, so Port and port are one setting; a later line overwrites an earlier
        /// one.
        /// </summary>
        private static Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 从嵌入资源加载 setting.ini
        /// </summary>
        public static void Load()
        {
            var assembly = Assembly.GetExecutingAssembly();
            using (var stream = assembly.GetManifestResourceStream("downloader.setting.ini"))
            {
                if (stream == null)
                {
                    return;
                }
                using (var reader = new StreamReader(stream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string trimmed = line.Trim();
                        // Lines starting with # or ; are comments; section headers like [main]
                        // lack an equals sign and are skipped, so all keys share one space.
                        if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("#") || trimmed.StartsWith(";")) continue;
                        // Splits at the first equals sign: a=b=c gives key a and value b=c.
                        int equalIndex = trimmed.IndexOf('=');
                        if (equalIndex >= 0)
                        {
                            string key = trimmed.Substring(0, equalIndex).Trim();
                            string value = trimmed.Substring(equalIndex + 1).Trim();
                            // Trims any mix of single and double quotes from both ends, so "abc"
                            // and 'abc' both become abc.
                            value = value.Trim('\'', '"');  // 兼容带引号的写法
                            _values[key] = value;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 获取配置值
        /// </summary>
        public static string Get(string key, string defaultValue = "")
        {
            if (_values.TryGetValue(key, out string value))
                return value;
            return defaultValue;
        }
    }
}
