using System;
using System.Collections.Generic;
using System.IO;

namespace NavAdvisories
{
    /// <summary>
    /// The event advisories: EventAdvisories.txt beside the assembly, one advisory a line, tab-separated
    /// event code, firmware, base level and advisory text; '*' matches any value, "//" starts a comment line.
    /// </summary>
    public class NavEventAdvisoryEditorDlg
    {
        private readonly List<string[]> _advisories = Load("EventAdvisories.txt", 3);

        /// <summary>The text of the first advisory that matches the event, or "" when none does.</summary>
        public string FetchAdvisory(string eventCode, string firmware, string baselevel)
        {
            return Find(_advisories, eventCode, firmware, baselevel);
        }

        /// <summary>
        /// Read an advisory file beside the assembly: each line that is not blank or a "//" comment and
        /// has the key fields and a text gives the trimmed fields and the text. No file, no advisories.
        /// </summary>
        internal static List<string[]> Load(string fileName, int keyCount)
        {
            var advisories = new List<string[]>();
            var file = Path.Combine(Path.GetDirectoryName(typeof(NavEventAdvisoryEditorDlg).Assembly.Location), fileName);
            if (!File.Exists(file))
            {
                return advisories;
            }
            foreach (var line in File.ReadAllLines(file))
            {
                var fields = line.Split(new[] { '\t' }, keyCount + 1);
                if (line.TrimStart().StartsWith("//") || fields.Length <= keyCount)
                {
                    continue;
                }
                for (var i = 0; i < fields.Length; i++)
                {
                    fields[i] = fields[i].Trim();
                }
                advisories.Add(fields);
            }
            return advisories;
        }

        /// <summary>The text of the first advisory whose fields all match the values ('*' matches any, case ignored), or "".</summary>
        internal static string Find(List<string[]> advisories, params string[] values)
        {
            foreach (var fields in advisories)
            {
                var match = true;
                for (var i = 0; i < values.Length && match; i++)
                {
                    match = fields[i] == "*" || String.Equals(fields[i], values[i], StringComparison.OrdinalIgnoreCase);
                }
                if (match)
                {
                    return fields[values.Length];
                }
            }
            return String.Empty;
        }
    }
}
