/*
 * Tests the drypits console command. Each test builds a world, and one also digs a pit and places
 * a local player. Each test then runs the command once through a new Terminal and checks the
 * report lines. The second test sets up the console before the plugin loads, and also covers the
 * reports for a missing player and an untracked zone.
 */
using DryPits.Example;
using UnityEngine;
using Xunit;

namespace DryPits.Tests
{
	public class ConsoleTests : HostedTest
	{
		static void PlacePlayer(Vector3 position)
		{
			GameObject player = new GameObject("Player");
			player.transform.position = position;
			// Dispose in HostedTest sets this back to null, so no player carries over into the
			// next test.
			Player.m_localPlayer = player.AddComponent<Player>();
		}

		// Each line goes to the console and to the log.
		void AssertSaid(string line)
		{
			// The leading newline makes the line start a console line, and the prefixed form is
			// how the log writes it.
			Assert.Contains("\n" + line, Output);
			Assert.Contains("[Info   :Dry Pits] " + line, Output);
		}

		[Fact]
		public void CommandDescribesThePitAtThePlayer()
		{
			StartWorld();
			Load(0, 0);
			DigPit();
			Host.Frames(5);
			// Point 13,0 is inside the pit that DigPit levels to 25 from x 10 to 16, so the player
			// stands on its floor.
			PlacePlayer(new Vector3(13f, 25f, 0f));
			// The console starts after the plugin loaded.
			Terminal.InitTerminal();
			Assert.True(new Terminal().TryRunCommand("drypits"));

			AssertSaid("Dry Pits 0.3.0: enabled=True, world ok=True, zones=1, zones with local water=1, records=0, fill speed=1, simulated samples=49 (still)");
			AssertSaid("dungeons in the world (not in the sky): room volumes=0, zones where they reach sea level=0");
			AssertSaid("zone 0,0: local water=True, simulated here=True, record=none, mesh shown=True, water triangles=");
			AssertSaid("samples: sea=1560 dry pit=49 flooded pit=0 reclaimed=0, water in pits=0.0 m3");
			AssertSaid("nearest sample 13,0: dry pit, ground 25.00, original 40.00, water depth 0.00");
			AssertSaid("player y 25.00: local water=dry, liquid level seen by the game=-10000.00");
		}

		[Fact]
		public void CommandWithoutALocalPlayerOrOutsideTrackedZones()
		{
			// The console started before the plugin loaded.
			Object.Destroy(loader);
			// The terminal is set up while no plugin is loaded, so the plugin loaded next must
			// still make the command work.
			Terminal.InitTerminal();
			loader = Host.LoadPlugin();
			StartWorld();
			Assert.True(new Terminal().TryRunCommand("drypits"));
			AssertSaid("no local player");

			// x = 200 falls in zone 3,0, which this test never loads.
			PlacePlayer(new Vector3(200f, 30f, 0f));
			new Terminal().TryRunCommand("drypits");
			AssertSaid("zone 3,0: not tracked");
		}
	}
}
