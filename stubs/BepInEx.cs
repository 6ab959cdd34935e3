/*
 * Stand-in for the BepInEx mod loader: the plug-in attribute, the base class that gives a plug-in
 * its logger and config file, and a config file that is written and read back for real. The file
 * lies at BepInEx/config/<GUID>.cfg under the program's folder, as in a game install.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute
	{
		public string GUID { get; }
		public string Name { get; }
		public string Version { get; }
		public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
	}

	/// <summary>A plug-in's base class: its logger and config file are made from its BepInPlugin attribute.</summary>
	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		protected ManualLogSource Logger { get; }
		protected ConfigFile Config { get; }

		protected BaseUnityPlugin()
		{
			BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
			Logger = new ManualLogSource(info.Name);
			Config = new ConfigFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BepInEx", "config", info.GUID + ".cfg"));
		}
	}
}

namespace BepInEx.Logging
{
	/// <summary>Writes each message to the console with its level and source.</summary>
	public class ManualLogSource
	{
		readonly string source;
		public ManualLogSource(string sourceName) { source = sourceName; }
		public void LogInfo(object data) => Console.WriteLine("[Info   :" + source + "] " + data);
		public void LogWarning(object data) => Console.WriteLine("[Warning:" + source + "] " + data);
		public void LogError(object data) => Console.WriteLine("[Error  :" + source + "] " + data);
	}
}

namespace BepInEx.Configuration
{
	/// <summary>A settings file of sections with one "Key = value" line a setting, each under its description.</summary>
	public class ConfigFile
	{
		public string ConfigFilePath { get; }
		readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
		/// <summary>The values last read from the file, keyed by section and key.</summary>
		readonly Dictionary<string, string> read = new Dictionary<string, string>();

		public ConfigFile(string path)
		{
			ConfigFilePath = path;
			ReadFile();
		}

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));

		/// <summary>Makes the setting, takes its value from the file where the file has one, and saves.</summary>
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
		{
			ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
			if (read.TryGetValue(section + "\n" + key, out string text)) entry.SetText(text);
			entries.Add(entry);
			Save();
			return entry;
		}

		/// <summary>Reads the file again; every bound setting takes the value it has there.</summary>
		public void Reload()
		{
			ReadFile();
			foreach (ConfigEntryBase entry in entries)
				if (read.TryGetValue(entry.Section + "\n" + entry.Key, out string text)) entry.SetText(text);
		}

		void ReadFile()
		{
			read.Clear();
			if (!File.Exists(ConfigFilePath)) return;
			string section = "";
			foreach (string raw in File.ReadAllLines(ConfigFilePath))
			{
				string line = raw.Trim();
				if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
				else if (line.Length > 0 && !line.StartsWith("#") && line.IndexOf('=') > 0)
				{
					int at = line.IndexOf('=');
					read[section + "\n" + line.Substring(0, at).Trim()] = line.Substring(at + 1).Trim();
				}
			}
		}

		/// <summary>Writes every bound setting, grouped by section.</summary>
		public void Save()
		{
			StringBuilder text = new StringBuilder();
			List<string> sections = new List<string>();
			foreach (ConfigEntryBase entry in entries) if (!sections.Contains(entry.Section)) sections.Add(entry.Section);
			sections.Sort(StringComparer.Ordinal);
			foreach (string section in sections)
			{
				text.Append('[').Append(section).Append("]\n\n");
				foreach (ConfigEntryBase entry in entries)
				{
					if (entry.Section != section) continue;
					foreach (string line in entry.Description.Description.Split('\n')) text.Append("## ").Append(line).Append('\n');
					text.Append(entry.Key).Append(" = ").Append(entry.GetText()).Append("\n\n");
				}
			}
			Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
			File.WriteAllText(ConfigFilePath, text.ToString());
		}
	}

	public class ConfigDescription
	{
		public string Description { get; }
		public AcceptableValueBase AcceptableValues { get; }
		public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
	}

	public abstract class AcceptableValueBase
	{
		public abstract object Clamp(object value);
	}

	/// <summary>Keeps a value between a minimum and a maximum.</summary>
	public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
	{
		readonly T min, max;
		public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
		public override object Clamp(object value) => min.CompareTo(value) > 0 ? min : (max.CompareTo(value) < 0 ? max : value);
	}

	public abstract class ConfigEntryBase
	{
		public ConfigFile ConfigFile { get; }
		public string Section { get; }
		public string Key { get; }
		public ConfigDescription Description { get; }
		protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description) { ConfigFile = file; Section = section; Key = key; Description = description; }
		internal abstract string GetText();
		internal abstract void SetText(string text);
	}

	public class ConfigEntry<T> : ConfigEntryBase
	{
		T value;
		public event EventHandler SettingChanged;

		internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description) : base(file, section, key, description) { value = defaultValue; }

		/// <summary>Setting a new value saves the file and raises SettingChanged.</summary>
		public T Value
		{
			get => value;
			set { if (Change(value)) ConfigFile.Save(); }
		}

		/// <summary>Takes the value clamped to its range; true when it changed, after SettingChanged ran.</summary>
		bool Change(T next)
		{
			if (Description.AcceptableValues != null) next = (T)Description.AcceptableValues.Clamp(next);
			if (EqualityComparer<T>.Default.Equals(value, next)) return false;
			value = next;
			SettingChanged?.Invoke(this, EventArgs.Empty);
			return true;
		}

		internal override string GetText() => Convert.ToString(value, CultureInfo.InvariantCulture);
		/// <summary>A value the file holds in a form that does not parse is left as it was.</summary>
		internal override void SetText(string text)
		{
			try { Change((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
			catch (FormatException) { }
		}
	}
}
