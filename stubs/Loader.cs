// Stand-in for the MelonLoader mod loader: starts a mod as the loader does, logs to the console and
// keeps preferences in a plain file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace MelonLoader;

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute {
	/// <summary>
	/// The version and author are dropped here, while MelonLoader's attribute keeps them as
	/// properties.
	/// </summary>
	public MelonInfoAttribute(Type type, string name, string version, string? author) {
		SystemType = type;
		Name = name;
	}
	public Type SystemType { get; }
	public string Name { get; }
}

public abstract class MelonMod {
	public MelonLogger.Instance LoggerInstance { get; private set; } = null!;
	public Harmony HarmonyInstance { get; private set; } = null!;
	public virtual void OnInitializeMelon() { }
	public virtual void OnUpdate() { }
	public virtual void OnDeinitializeMelon() { }

	/// <summary>
	/// Reads the assembly's MelonInfo, creates its mod with a logger and a Harmony instance of its
	/// own, and initializes it.
	/// </summary>
	public static MelonMod Load(Assembly assembly) {
		MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>()
			?? throw new BadImageFormatException("No MelonInfo in " + assembly.FullName);
		MelonMod mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
		mod.LoggerInstance = new MelonLogger.Instance(info.Name);
		mod.HarmonyInstance = new Harmony(info.Name);
		mod.OnInitializeMelon();
		return mod;
	}
}

public static class MelonLogger {
	public sealed class Instance {
		private readonly string name;
		public Instance(string name) => this.name = name;
		public void Msg(string text) => Console.WriteLine($"[{name}] {text}");
		public void Warning(string text) => Console.WriteLine($"[{name}] [Warning] {text}");
	}
}

/// <summary>
/// Preferences live in UserData/MelonPreferences.cfg: a [Category] line, then Name = value lines.
/// </summary>
public static class MelonPreferences {
	private const string FilePath = "UserData/MelonPreferences.cfg";
	private static readonly Dictionary<string, MelonPreferences_Entry> entries = new();
	public static MelonPreferences_Category CreateCategory(string identifier) => new(identifier);
	/// <summary>
	/// Reads the file again, as after a hand edit.
	/// </summary>
	public static void Load() => Read(entries);
	/// <summary>
	/// Values are written and read back as bare invariant-culture text, with no quoting or
	/// escaping, while MelonLoader writes this file as TOML.
	/// </summary>
	public static void Save() {
		Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
		File.WriteAllLines(FilePath, entries.Values.GroupBy(entry => entry.Category)
			.SelectMany(category => category.Select(entry => $"{entry.Identifier} = {entry.Text}").Prepend($"[{category.Key}]")));
	}
	internal static void Add(MelonPreferences_Entry entry) {
		string key = entry.Category + "." + entry.Identifier;
		entries[key] = entry;
		Read(new() { [key] = entry });
	}
	private static void Read(Dictionary<string, MelonPreferences_Entry> wanted) {
		if (!File.Exists(FilePath)) return;
		string category = "";
		foreach (string line in File.ReadLines(FilePath).Select(line => line.Trim())) {
			string[] pair = line.Split('=', 2);
			if (line.StartsWith('[') && line.EndsWith(']')) category = line[1..^1];
			else if (pair.Length == 2 && wanted.TryGetValue(category + "." + pair[0].Trim(), out MelonPreferences_Entry? entry))
				entry.Parse(pair[1].Trim());
		}
	}
}

public sealed class MelonPreferences_Category {
	private readonly string identifier;
	internal MelonPreferences_Category(string identifier) => this.identifier = identifier;
	public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value) {
		MelonPreferences_Entry<T> entry = new() { Category = this.identifier, Identifier = identifier, Value = default_value };
		MelonPreferences.Add(entry);
		return entry;
	}
}

public abstract class MelonPreferences_Entry {
	internal string Category { get; init; } = "";
	internal string Identifier { get; init; } = "";
	internal abstract string Text { get; }
	internal abstract void Parse(string text);
}
public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry {
	public T Value { get; set; } = default!;
	internal override string Text => Convert.ToString(Value, CultureInfo.InvariantCulture) ?? "";
	internal override void Parse(string text) => Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
}
