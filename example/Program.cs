using System;
using UnityEngine;

namespace DryPits.Example
{
	static class Program
	{
		static void Main()
		{
			Host.LoadPlugin();
			Host.StartWorld(Host.Coast);
			Vector2s zone = new Vector2s(0, 0);
			ZoneSystem.instance.LoadZone(zone);
			Host.Frames(10);

			// A pit dug inland, 5 m below sea level.
			Vector3 pit = new Vector3(13f, 26f, 0f);
			TerrainComp.Level(10, -3, 16, 3, 25f);
			Host.Frames(10);
			Console.WriteLine("pit dug at 10..16, -3..3: liquid level " + Level(pit));

			// A channel 3 m wide from the sea to the pit, 3 m below sea level.
			TerrainComp.Level(-8, -1, 9, 1, 27f);
			for (int second = 1; second <= 60; second++)
			{
				Host.Frames(10);
				if (second % 6 == 0)
					Console.WriteLine("channel open " + second + " s: liquid level in the pit " + Level(pit));
			}

			// The player stands at the pit, opens the console and types the command.
			GameObject player = new GameObject("Player");
			player.transform.position = pit;
			Player.m_localPlayer = player.AddComponent<Player>();
			Terminal.InitTerminal();
			new Terminal().TryRunCommand("drypits");
		}

		// The liquid level that the game sees; far below everything means dry.
		static string Level(Vector3 point)
		{
			float level = Floating.GetLiquidLevel(point);
			return level <= -10000f ? "dry" : level.ToString("F2");
		}
	}
}
