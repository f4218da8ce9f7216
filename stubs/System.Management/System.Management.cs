// Stand-in for the framework's System.Management (WMI), which Mono lacks: only what elsabex-print calls.
// The instances of a WMI class are the lines of <class>.tsv in the folder named by WMI_DIR; the first line
// names the properties (tab-separated), an empty field is null. No WMI_DIR or no such file: no instances.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        readonly string query;

        public ManagementObjectSearcher(string queryString) { query = queryString; }

        // SELECT <properties> FROM <class> [WHERE <property> LIKE '<pattern>']
        public ManagementObjectCollection Get()
        {
            var m = Regex.Match(query, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s+LIKE\s+'((?:\\.|[^'\\])*)')?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success) throw new ArgumentException("consulta WQL no admitida: " + query);
            var selected = m.Groups[1].Value.Split(',').Select(p => p.Trim()).ToArray();
            var like = m.Groups[3].Success ? LikeRegex(m.Groups[4].Value) : null;
            var rows = new List<ManagementBaseObject>();
            var dir = Environment.GetEnvironmentVariable("WMI_DIR");
            var file = dir == null ? null : Path.Combine(dir, m.Groups[2].Value + ".tsv");
            if (file == null || !File.Exists(file)) return new ManagementObjectCollection(rows);
            var lines = File.ReadAllLines(file, Encoding.UTF8);
            var header = lines[0].Split('\t');
            foreach (var line in lines.Skip(1))
            {
                var fields = line.Split('\t');
                var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                // Every value here is a string or null, whereas WMI returns typed values, such as
                // uint or bool, according to each property's CIM type.
                for (int i = 0; i < header.Length; i++) values[header[i]] = i < fields.Length && fields[i].Length > 0 ? fields[i] : null;
                if (like != null && !(values[m.Groups[3].Value] is string s && like.IsMatch(s))) continue;
                rows.Add(new ManagementBaseObject(selected.ToDictionary(p => p, p => values[p], StringComparer.OrdinalIgnoreCase)));
            }
            return new ManagementObjectCollection(rows);
        }

        // WQL LIKE: % any run of characters, _ one character, \ escapes the next; letters match case-insensitively.
        static Regex LikeRegex(string pattern)
        {
            var sb = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                if (c == '\\' && i + 1 < pattern.Length) sb.Append(Regex.Escape(pattern[++i].ToString()));
                else if (c == '%') sb.Append(".*");
                else if (c == '_') sb.Append('.');
                else sb.Append(Regex.Escape(c.ToString()));
            }
            return new Regex(sb.Append(@"\z").ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementBaseObject> rows;

        internal ManagementObjectCollection(List<ManagementBaseObject> rows) { this.rows = rows; }

        public IEnumerator GetEnumerator() { return rows.GetEnumerator(); }

        public void Dispose() { }
    }

    public class ManagementBaseObject : IDisposable
    {
        readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties) { this.properties = properties; }

        /// <summary>
        /// An unknown property throws KeyNotFoundException in this stub; the framework's indexer
        /// throws ManagementException.
        /// </summary>
        public object this[string propertyName] { get { return properties[propertyName]; } }

        public void Dispose() { }
    }
}
