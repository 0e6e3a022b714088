using System;
using System.Collections.Generic;

namespace ObneBex.Services.Social
{
    /// <summary>
    /// The BlockedUsers settings value: the blocked names, sorted and joined by commas. Commas are
    /// used because the settings writer turns '|' and '=' into spaces.
    /// </summary>
    internal static class BlockedUserSettingsFormat
    {
        internal static string Serialize(IEnumerable<string> blockedUsers)
        {
            List<string> names = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (blockedUsers != null)
            {
                foreach (string user in blockedUsers)
                {
                    string name = (user ?? string.Empty).Replace(",", " ").Trim();
                    if (name.Length > 0 && seen.Add(name))
                        names.Add(name);
                }
            }

            names.Sort(StringComparer.OrdinalIgnoreCase);
            return string.Join(",", names.ToArray());
        }

        internal static List<string> Parse(string value)
        {
            List<string> names = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(value))
                return names;

            foreach (string entry in value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string name = entry.Trim();
                if (name.Length > 0 && seen.Add(name))
                    names.Add(name);
            }

            return names;
        }
    }
}
