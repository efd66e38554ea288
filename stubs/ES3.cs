// Stand-in for the game's save library (ES3): keyed values kept in text files, one
// "key=value" line each, both escaped, under Application.persistentDataPath.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

public static class ES3
{
    public static void Save<T>(string key, T value, string filePath)
    {
        var entries = Read(filePath);
        entries[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
        Write(filePath, entries);
    }

    public static T Load<T>(string key, string filePath, T defaultValue)
        => Read(filePath).TryGetValue(key, out string text)
            ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
            : defaultValue;

    public static bool KeyExists(string key, string filePath) => Read(filePath).ContainsKey(key);

    public static void DeleteKey(string key, string filePath)
    {
        var entries = Read(filePath);
        if (entries.Remove(key)) Write(filePath, entries);
    }

    private static string FullPath(string filePath) => Path.Combine(Application.persistentDataPath, filePath);

    private static Dictionary<string, string> Read(string filePath)
    {
        var entries = new Dictionary<string, string>();
        string file = FullPath(filePath);
        if (!File.Exists(file)) return entries;
        // Keys and values are percent-escaped on write and unescaped here, so "=" or a line break
        // survives. ES3 itself writes JSON.
        foreach (string line in File.ReadAllLines(file))
        {
            int eq = line.IndexOf('=');
            if (eq > 0)
                entries[Uri.UnescapeDataString(line.Substring(0, eq))] = Uri.UnescapeDataString(line.Substring(eq + 1));
        }
        return entries;
    }

    private static void Write(string filePath, Dictionary<string, string> entries)
    {
        string file = FullPath(filePath);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
        File.WriteAllLines(file, entries.Select(e => Uri.EscapeDataString(e.Key) + "=" + Uri.EscapeDataString(e.Value)));
    }
}
