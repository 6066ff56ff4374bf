/*
 * Harmony hooks that pass game events to DryPitsSystem and DungeonVolumes: terrain height changes
 * and unloads, dungeon and location lifetimes, session start and end, view resets, world save,
 * shutdown and console setup. Most wrap their work in try/catch and send failures to Guard.Report,
 * so an exception stops in the mod instead of escaping into the patched game method. Two hooks
 * change game results: the water surface query and the random move point check for creatures that
 * avoid water.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace DryPits
{
	[HarmonyPatch(typeof(TerrainComp), "ApplyToHeightmap")]
	static class CaptureOriginalHeights
	{
		/// <summary>
		/// As a prefix it sees baseHeights before ApplyToHeightmap runs.
		/// </summary>
		static void Prefix(float[] baseHeights, Heightmap hm)
		{
			try
			{
				DryPitsSystem.CaptureBase(hm, baseHeights);
			}
			catch (Exception e)
			{
				Guard.Report("terrain capture", e);
			}
		}
	}

	[HarmonyPatch(typeof(Heightmap), "RebuildCollisionMesh")]
	static class TerrainRebuilt
	{
		/// <summary>
		/// Postfix, so it runs after the collision mesh has been rebuilt.
		/// </summary>
		static void Postfix(Heightmap __instance)
		{
			try
			{
				DryPitsSystem.HeightsChanged(__instance);
			}
			catch (Exception e)
			{
				Guard.Report("terrain update", e);
			}
		}
	}

	[HarmonyPatch(typeof(Heightmap), "OnDestroy")]
	static class TerrainDestroyed
	{
		/// <summary>
		/// Prefix, so the system sees the heightmap before its OnDestroy body runs.
		/// </summary>
		static void Prefix(Heightmap __instance)
		{
			try
			{
				DryPitsSystem.HeightmapDestroyed(__instance);
			}
			catch (Exception e)
			{
				Guard.Report("zone unload", e);
			}
		}
	}

	[HarmonyPatch(typeof(WaterVolume), nameof(WaterVolume.GetWaterSurface))]
	static class LocalWaterSurface
	{
		/// <summary>
		/// Only volumes tied to a heightmap are changed.
		/// </summary>
		static void Postfix(WaterVolume __instance, Vector3 point, ref float __result)
		{
			if (__instance.m_heightmap == null)
				return;

			// Inside a dungeon volume the water surface lies far below.
			if (DungeonVolumes.Active && DungeonVolumes.Count > 0 && DungeonVolumes.Contains(point, 0.3f))
			{
				__result = -10000f;
				return;
			}

			if (!DryPitsSystem.QueryActive)
				return;

			bool wet;
			float level;
			// When Query returns false the zone keeps its vanilla surface.
			if (!DryPitsSystem.Grid.Query(point.x, point.z, out wet, out level))
				return;

			// A wet point shifts the vanilla surface by the local level; a dry point in a custom
			// zone gets the same far-below value as a dungeon.
			__result = wet ? __result + level : -10000f;
		}
	}

	[HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.Generate), new Type[] { typeof(int), typeof(ZoneSystem.SpawnMode) })]
	static class DungeonGenerated
	{
		static void Postfix(DungeonGenerator __instance, ZoneSystem.SpawnMode mode)
		{
			// Other spawn modes are ignored here.
			if (mode != ZoneSystem.SpawnMode.Full)
				return;

			try
			{
				DungeonVolumes.FromGenerator(__instance);
			}
			catch (Exception e)
			{
				Guard.Report("dungeon rooms", e);
			}
		}
	}

	[HarmonyPatch(typeof(DungeonGenerator), "Spawn")]
	static class DungeonLoaded
	{
		static void Postfix(DungeonGenerator __instance)
		{
			try
			{
				DungeonVolumes.FromGenerator(__instance);
			}
			catch (Exception e)
			{
				Guard.Report("dungeon rooms", e);
			}
		}
	}

	[HarmonyPatch(typeof(DungeonGenerator), "OnDestroy")]
	static class DungeonUnloaded
	{
		static void Prefix(DungeonGenerator __instance)
		{
			try
			{
				DungeonVolumes.Remove(__instance.gameObject);
			}
			catch (Exception e)
			{
				Guard.Report("dungeon unload", e);
			}
		}
	}

	[HarmonyPatch(typeof(Location), "Awake")]
	static class LocationLoaded
	{
		static void Postfix(Location __instance)
		{
			try
			{
				DungeonVolumes.FromLocation(__instance);
			}
			catch (Exception e)
			{
				Guard.Report("location interior", e);
			}
		}
	}

	[HarmonyPatch(typeof(Location), "OnDestroy")]
	static class LocationUnloaded
	{
		static void Prefix(Location __instance)
		{
			try
			{
				DungeonVolumes.Remove(__instance.gameObject);
			}
			catch (Exception e)
			{
				Guard.Report("location unload", e);
			}
		}
	}

	[HarmonyPatch(typeof(BaseAI), "IsValidRandomMovePoint")]
	static class DryDungeonFloors
	{
		/// <summary>
		/// Inside a dungeon volume the avoid-water flag is turned off for this call only; __state
		/// tells Postfix to restore it.
		/// </summary>
		static void Prefix(BaseAI __instance, Vector3 point, out bool __state)
		{
			__state = false;
			if (!__instance.m_avoidWater || !DungeonVolumes.Active || DungeonVolumes.Count == 0)
				return;

			try
			{
				if (!DungeonVolumes.Contains(point, 1f))
					return;

				__instance.m_avoidWater = false;
				__state = true;
			}
			catch (Exception e)
			{
				Guard.Report("dungeon wander", e);
			}
		}

		static void Postfix(BaseAI __instance, bool __state)
		{
			if (__state)
				__instance.m_avoidWater = true;
		}
	}

	[HarmonyPatch(typeof(ZNetScene), "Awake")]
	static class SessionStart
	{
		/// <summary>
		/// Session state is reset before the record prefab is registered.
		/// </summary>
		static void Postfix(ZNetScene __instance)
		{
			try
			{
				DryPitsSystem.ResetSession();
				WaterRecord.RegisterPrefab(__instance);
			}
			catch (Exception e)
			{
				Guard.Report("session start", e);
			}
		}
	}

	[HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
	static class SessionEnd
	{
		static void Prefix()
		{
			try
			{
				DryPitsSystem.ResetSession();
			}
			catch (Exception e)
			{
				Guard.Report("session end", e);
			}
		}
	}

	[HarmonyPatch(typeof(ZNetView), nameof(ZNetView.ResetZDO))]
	static class SaveBeforeUnload
	{
		/// <summary>
		/// Lets the system store its state before the view's ZDO is reset.
		/// </summary>
		static void Prefix(ZNetView __instance)
		{
			try
			{
				DryPitsSystem.BeforeViewReset(__instance);
			}
			catch (Exception e)
			{
				Guard.Report("record unload", e);
			}
		}
	}

	[HarmonyPatch(typeof(ZNet), nameof(ZNet.SaveWorld))]
	static class SaveBeforeWorldSave
	{
		/// <summary>
		/// Pending water state is flushed before the world is written.
		/// </summary>
		static void Prefix()
		{
			try
			{
				DryPitsSystem.FlushAll();
			}
			catch (Exception e)
			{
				Guard.Report("world save", e);
			}
		}
	}

	[HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
	static class SaveBeforeShutdown
	{
		/// <summary>
		/// The same flush runs before shutdown.
		/// </summary>
		static void Prefix()
		{
			try
			{
				DryPitsSystem.FlushAll();
			}
			catch (Exception e)
			{
				Guard.Report("shutdown", e);
			}
		}
	}

	[HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
	static class ConsoleRegistration
	{
		/// <summary>
		/// Registers the console command each time the terminal initialises; Plugin.Awake covers a
		/// terminal already set up.
		/// </summary>
		static void Postfix()
		{
			try
			{
				DryPitsSystem.RegisterCommand();
			}
			catch (Exception e)
			{
				Guard.Report("console", e);
			}
		}
	}
}
