/*
 * BepInEx entry point: binds three config entries, applies every Harmony patch in the assembly,
 * forwards each frame to DryPitsSystem.Tick and unpatches on destroy. The logging helpers use the
 * static Instance, so they work only after Awake has run.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DryPits
{
	[BepInPlugin(Id, "Dry Pits", Version)]
	public sealed class Plugin : BaseUnityPlugin
	{
		public const string Id = "local.valheim.drypits";
		public const string Version = "0.3.0";
		internal static Plugin Instance;
		internal static ConfigEntry<bool> Enabled, VerboseLog;
		internal static ConfigEntry<float> FillSpeed;
		Harmony harmony;

		void Awake()
		{
			Instance = this;
			Enabled = Config.Bind("General", "Enabled", true,
				"Ground dug below sea level away from the sea stays dry. Turning it off restores vanilla water at once.");
			FillSpeed = Config.Bind("Water", "FillSpeedMultiplier", 1f,
				new ConfigDescription(
					"How fast connected pits fill: 1 = normal, 2 = twice as fast, 0 = paused. The final level stays the same. In multiplayer each zone runs at its owner's setting.",
					new AcceptableValueRange<float>(0f, 10f)));
			VerboseLog = Config.Bind("Debug", "VerboseLog", false,
				"Log every zone that switches between vanilla and local water, and every new water record.");
			harmony = new Harmony(Id);
			harmony.PatchAll();
			// A terminal initialised before the patches were applied will not run the InitTerminal
			// postfix again, so the command is registered here.
			if ((bool)AccessTools.Field(typeof(Terminal), "m_terminalInitialized").GetValue(null))
				DryPitsSystem.RegisterCommand();
			Logger.LogInfo("Dry Pits " + Version + " ready: dry pits, flooding and dry dungeons. Console: drypits");
		}

		void Update()
		{
			try
			{
				// Exceptions are reported through Guard, at most once every ten seconds.
				DryPitsSystem.Tick();
			}
			catch (Exception e)
			{
				Guard.Report("update", e);
			}
		}

		void OnDestroy()
		{
			harmony?.UnpatchAll(harmony.Id);
		}

		internal static void Log(string message)
		{
			Instance.Logger.LogInfo(message);
		}

		internal static void Error(string message)
		{
			Instance.Logger.LogError(message);
		}

		internal static void Trace(string message)
		{
			// Only logs when VerboseLog is on.
			if (VerboseLog.Value)
				Instance.Logger.LogInfo(message);
		}
	}
}
