// Stand-in for the Nini library's INI source (Nini.Config.IniConfigSource, Nini.Ini.IniException): only what
// 005's OSCEServerWrapper calls. Reads "[section]" lines and "key = value" lines into named configs;
// ';' and '#' begin comments; any other line is an IniException with its line number.
using System;
using System.Collections.Generic;
using System.IO;

namespace Nini.Ini
{
    public class IniException : Exception
    {
        public IniException(string message) : base(message) { }
    }
}

namespace Nini.Config
{
    public class IniConfig
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal IniConfig(string name) { Name = name; }

        public string Name { get; private set; }

        internal void Set(string key, string value) { values[key] = value; }

        /// <summary>The key's value, or null when the section does not hold it.</summary>
        public string Get(string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : null;
        }
    }

    public class ConfigCollection
    {
        readonly Dictionary<string, IniConfig> configs = new Dictionary<string, IniConfig>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The named section, or null.</summary>
        public IniConfig this[string name]
        {
            get
            {
                IniConfig config;
                return configs.TryGetValue(name, out config) ? config : null;
            }
        }

        internal IniConfig Add(string name)
        {
            if (!configs.ContainsKey(name)) configs[name] = new IniConfig(name);
            return configs[name];
        }
    }

    public class IniConfigSource
    {
        public IniConfigSource(Stream stream)
        {
            Configs = new ConfigCollection();
            IniConfig section = null;
            StreamReader reader = new StreamReader(stream);
            int number = 0;
            for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
            {
                number++;
                string text = line.Trim();
                if (text.Length == 0 || text[0] == ';' || text[0] == '#') continue;
                if (text[0] == '[' && text[text.Length - 1] == ']')
                {
                    section = Configs.Add(text.Substring(1, text.Length - 2).Trim());
                    continue;
                }
                int equals = text.IndexOf('=');
                if (equals <= 0 || section == null)
                    throw new Nini.Ini.IniException("Expected a section or a key = value at line " + number);
                section.Set(text.Substring(0, equals).Trim(), text.Substring(equals + 1).Trim());
            }
        }

        public ConfigCollection Configs { get; private set; }
    }
}
