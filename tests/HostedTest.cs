using System;
using System.Collections.Generic;
using System.IO;
using DryPits.Example;
using UnityEngine;
using Xunit;

// Plugin and game state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DryPits.Tests
{
	// Loads the plugin as the mod loader does and, at the end, unloads the world and destroys the
	// plugin, so its patches never stack.
	public abstract class HostedTest : IDisposable
	{
		readonly TextWriter console = Console.Out;
		readonly StringWriter output = new StringWriter();
		readonly List<Vector2s> zones = new List<Vector2s>();
		protected GameObject loader;
		protected GameObject scene;

		protected HostedTest()
		{
			Console.SetOut(output);
			loader = Host.LoadPlugin();
		}

		protected string Output
		{
			get { return output.ToString(); }
		}

		protected void StartWorld(params string[] startingGlobalKeys)
		{
			scene = Host.StartWorld(Host.Coast, startingGlobalKeys);
		}

		protected GameObject Load(int zx, int zz)
		{
			zones.Add(new Vector2s(zx, zz));
			return ZoneSystem.instance.LoadZone(new Vector2s(zx, zz));
		}

		// The zone's water surface, as the game draws it.
		protected static Transform Surface(GameObject zone)
		{
			return zone.transform.GetComponentInChildren<WaterVolume>(true).m_waterSurface.transform;
		}

		// A pit inland, 5 m below sea level, and optionally a channel to it from the sea, 3 m below.
		protected static void DigPit(bool channel = false)
		{
			TerrainComp.Level(10, -3, 16, 3, 25f);
			if (channel)
				TerrainComp.Level(-8, 0, 9, 0, 27f);
		}

		protected void Unload(int zx, int zz)
		{
			ZoneSystem.instance.UnloadZone(new Vector2s(zx, zz));
			zones.Remove(new Vector2s(zx, zz));
		}

		// The liquid level that the game sees at a point.
		protected static float LiquidAt(float x, float z, float y = 26f)
		{
			return Floating.GetLiquidLevel(new Vector3(x, y, z));
		}

		public void Dispose()
		{
			foreach (Vector2s zone in zones.ToArray())
				Unload(zone.x, zone.y);
			if (scene != null)
				UnityEngine.Object.Destroy(scene);
			UnityEngine.Object.Destroy(loader);
			Player.m_localPlayer = null;
			Console.SetOut(console);
		}
	}
}
