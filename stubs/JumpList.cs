// Plain stand-in of the jump-list reader JumpList.Automatic (not served). It does not read the binary
// .automaticDestinations-ms format: it reads a jump list written as text, one entry a line:
// the file's full path, a tab, and the time it was last used (ISO 8601).
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace JumpList.Automatic
{
    public class DestListEntry(string path, DateTime lastModified)
    {
        public string Path => path;
        public DateTime LastModified => lastModified;
    }

    public class AutomaticDestination
    {
        public DestListEntry[] DestListEntries { get; private init; }

        public static AutomaticDestination Load(string file) => new()
        {
            DestListEntries = File.ReadAllLines(file)
                .Select(line => line.Split('\t'))
                .Where(parts => parts.Length >= 2)
                .Select(parts => new DestListEntry(parts[0], DateTime.Parse(parts[1], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)))
                .ToArray()
        };
    }
}
