/*
 * Reads BaseStack and StackPerLevel from the HellishStacks section of a MelonLoader preferences
 * file. FindDefaultPath locates the file, TryRead loads its lines, and TryParse scans them as
 * INI-style sections and key=value pairs. The out values always start at DefaultBase and
 * DefaultPerLevel, so callers get usable numbers even when the result is false.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace StreetTies.Core;

public static class StackCurveConfig
{
    public const int DefaultBase = 10;
    public const int DefaultPerLevel = 2;

    public static bool TryRead(string path, out int baseStack, out int perLevel)
    {
        // Defaults are set before the try and again in the catch, so a failed read never leaves
        // partial values.
        baseStack = DefaultBase;
        perLevel = DefaultPerLevel;
        try
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            // The section name is fixed here, and TryParse compares it ignoring case.
            return TryParse(File.ReadAllLines(path), "HellishStacks", out baseStack, out perLevel);
        }
        catch { baseStack = DefaultBase; perLevel = DefaultPerLevel; return false; }
    }

    public static bool TryParse(IEnumerable<string> lines, string section, out int baseStack, out int perLevel)
    {
        baseStack = DefaultBase;
        perLevel = DefaultPerLevel;
        if (lines == null || string.IsNullOrEmpty(section)) return false;
        bool active = false; bool foundBase = false; bool foundPerLevel = false;
        foreach (string raw in lines)
        {
            if (raw == null) continue;
            string line = raw.Trim();
            // Lines are trimmed first, so indented comments starting with # or ; are skipped too.
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal) || line.StartsWith(";", StringComparison.Ordinal)) continue;
            if (line.StartsWith("[", StringComparison.Ordinal))
            {
                int end = line.IndexOf(']');
                // A header like [] or one with no closing bracket yields an empty name, which
                // turns the active section off.
                string name = end > 1 ? line.Substring(1, end - 1).Trim() : "";
                active = string.Equals(name, section, StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (!active) continue;
            int eq = line.IndexOf('=');
            // A line with no '=', or with '=' as its first character, has no key and is skipped.
            if (eq <= 0) continue;
            string key = line.Substring(0, eq).Trim();
            string value = line.Substring(eq + 1).Trim();
            int n;
            // Keys match ignoring case. A value that fails int.TryParse keeps the earlier value,
            // and a later valid line for the same key overwrites it.
            if (string.Equals(key, "BaseStack", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out n)) { baseStack = n; foundBase = true; }
            else if (string.Equals(key, "StackPerLevel", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out n)) { perLevel = n; foundPerLevel = true; }
        }
        // True when either key was found, so a section holding only one of them still counts as
        // read.
        return foundBase || foundPerLevel;
    }

    public static string FindDefaultPath()
    {
        try
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            if (!string.IsNullOrEmpty(baseDir))
            {
                // The application base directory is tried before the current directory. Null means
                // neither holds the file or a lookup threw.
                string candidate = Path.Combine(baseDir, "UserData", "MelonPreferences.cfg");
                if (File.Exists(candidate)) return candidate;
            }
            string current = Directory.GetCurrentDirectory();
            if (!string.IsNullOrEmpty(current))
            {
                string candidate = Path.Combine(current, "UserData", "MelonPreferences.cfg");
                if (File.Exists(candidate)) return candidate;
            }
        }
        catch { }
        return null;
    }
}
