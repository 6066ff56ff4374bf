using System;
using UnityEngine;

namespace DryPits.Example
{
	// The host's part, which the mod loader and the game do around the plugin; the tests use it too.
	public static class Host
	{
		// This peer's session id.
		public const long Me = 1;

		// As the mod loader does: a GameObject holding the plugin.
		public static GameObject LoadPlugin()
		{
			GameObject loader = new GameObject("BepInEx_Manager");
			loader.AddComponent<Plugin>();
			return loader;
		}

		// A world on the given ground, and its first session.
		public static GameObject StartWorld(Func<float, float, float> ground, params string[] startingGlobalKeys)
		{
			new ZNet();
			new ZDOMan(Me);
			new ZoneSystem();
			World world = new World();
			world.m_startingGlobalKeys.AddRange(startingGlobalKeys);
			new WorldGenerator(world, ground);
			return StartSession();
		}

		// A session on the current world: its ZDOs stay, its objects are made anew.
		public static GameObject StartSession()
		{
			GameObject scene = new GameObject("_NetScene");
			scene.AddComponent<ZNetScene>();
			return scene;
		}

		public static void Frames(int count, float seconds = 0.1f)
		{
			for (int i = 0; i < count; i++)
				MonoBehaviour.Frame(seconds);
		}

		// Sea west of x = -8 with its floor 10 m below sea level, land 10 m above it from there on.
		public static float Coast(float x, float z)
		{
			return x < -8f ? 20f : 40f;
		}
	}
}
