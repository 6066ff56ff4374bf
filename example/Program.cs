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

			// A channel from the sea to the pit, 3 m below sea level.
			TerrainComp.Level(-8, 0, 9, 0, 27f);
			for (int second = 1; second <= 30; second++)
			{
				Host.Frames(10);
				if (second % 3 == 0)
					Console.WriteLine("channel open " + second + " s: liquid level in the pit " + Level(pit));
			}
		}

		// The liquid level that the game sees; far below everything means dry.
		static string Level(Vector3 point)
		{
			float level = Floating.GetLiquidLevel(point);
			return level <= -10000f ? "dry" : level.ToString("F2");
		}
	}
}
