// Stand-in for the mod loader (BepInEx), which can't be had here: the plugin attribute, the base
// class with its settings and log, nothing more.
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class BepInPlugin : Attribute
	{
		public BepInPlugin(string GUID, string Name, string Version)
		{
			this.Name = Name;
		}

		public string Name { get; }
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		protected BaseUnityPlugin()
		{
			Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
		}

		public ConfigFile Config { get; } = new ConfigFile();
		protected ManualLogSource Logger { get; }
	}
}

namespace BepInEx.Configuration
{
	public sealed class ConfigFile
	{
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
		{
			return Bind(section, key, defaultValue, new ConfigDescription(description));
		}

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
		{
			return new ConfigEntry<T> { Value = defaultValue };
		}
	}

	// Starts at the default; the user or the host sets it.
	public sealed class ConfigEntry<T>
	{
		public T Value { get; set; }
	}

	public sealed class ConfigDescription
	{
		public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
		{
		}
	}

	public abstract class AcceptableValueBase
	{
	}

	public sealed class AcceptableValueRange<T> : AcceptableValueBase
	{
		public AcceptableValueRange(T minValue, T maxValue)
		{
		}
	}
}

namespace BepInEx.Logging
{
	// One line on standard output for each entry, with its level and source.
	public sealed class ManualLogSource
	{
		readonly string sourceName;

		public ManualLogSource(string sourceName)
		{
			this.sourceName = sourceName;
		}

		public void LogInfo(object data)
		{
			Console.WriteLine("[Info   :" + sourceName + "] " + data);
		}

		public void LogError(object data)
		{
			Console.WriteLine("[Error  :" + sourceName + "] " + data);
		}
	}
}
