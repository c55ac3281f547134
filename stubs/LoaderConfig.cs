// Stand-in for the loader's settings file (BepInEx.Configuration): a small, real .cfg file. A value
// written in the file is what Bind returns; with saveOnInit every bound entry is written back with
// its section and its description as a comment, so the file appears on first run.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private readonly string _path;
    private readonly bool _saveOnInit;
    private readonly Dictionary<(string Section, string Key), string> _fileValues = new();
    private readonly List<ConfigEntryBase> _entries = new();

    public ConfigFile(string configPath, bool saveOnInit)
    {
        _path = configPath;
        _saveOnInit = saveOnInit;
        if (!File.Exists(configPath))
        {
            return;
        }

        var section = string.Empty;
        foreach (var raw in File.ReadAllLines(configPath))
        {
            var line = raw.Trim();
            var equals = line.IndexOf('=');
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1].Trim();
            }
            else if (!line.StartsWith('#') && equals > 0)
            {
                _fileValues[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
            }
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
    {
        var entry = new ConfigEntry<T>(section, key, configDescription) { Value = defaultValue };
        if (_fileValues.TryGetValue((section, key), out var text))
        {
            try
            {
                var value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                if (configDescription.AcceptableValues?.IsValid(value) != false)
                {
                    entry.Value = value;
                }
            }
            catch (FormatException)
            {
                // A value that does not read as T leaves the default in place.
            }
        }

        // Each Bind adds a new entry, so binding one key twice writes it twice; BepInEx returns
        // the entry that is already bound.
        _entries.Add(entry);
        if (_saveOnInit)
        {
            Save();
        }

        return entry;
    }

    /// <summary>
    /// Writes only the description and value of bound entries; BepInEx also writes setting-type and
    /// default-value lines, and keeps keys from the file that no plug-in has bound, which this stub
    /// drops.
    /// </summary>
    private void Save()
    {
        var text = new StringBuilder();
        foreach (var section in _entries.GroupBy(e => e.Section))
        {
            text.AppendLine($"[{section.Key}]").AppendLine();
            foreach (var entry in section)
            {
                text.AppendLine($"## {entry.Description.Description}")
                    .AppendLine($"{entry.Key} = {Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture)}")
                    .AppendLine();
            }
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, text.ToString());
    }
}

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(string section, string key, ConfigDescription description)
    {
        Section = section;
        Key = key;
        Description = description;
    }

    public string Section { get; }
    public string Key { get; }
    public ConfigDescription Description { get; }
    public abstract object BoxedValue { get; }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    internal ConfigEntry(string section, string key, ConfigDescription description)
        : base(section, key, description)
    {
    }

    public T Value { get; set; }

    public override object BoxedValue => Value;
}

public sealed class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        Description = description;
        AcceptableValues = acceptableValues;
    }

    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
}

public abstract class AcceptableValueBase
{
    public abstract bool IsValid(object value);
}

/// <summary>
/// A file value outside the list is not taken; the entry keeps its default.
/// </summary>
public sealed class AcceptableValueList<T> : AcceptableValueBase
{
    private readonly T[] _acceptableValues;

    public AcceptableValueList(params T[] acceptableValues)
    {
        _acceptableValues = acceptableValues;
    }

    public override bool IsValid(object value) => value is T item && _acceptableValues.Contains(item);
}
