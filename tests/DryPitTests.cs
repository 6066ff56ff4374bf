/*
 * Tests the water levels the game sees once the plugin is loaded. A pit dug inland reads as dry,
 * and a channel from the sea floods it at a rate set by FillSpeed. Raised sea floor becomes land,
 * Enabled swaps the plugin's mesh and colliders with the game's own, a planet world stays
 * untouched, and the verbose log reports a zone that returns to vanilla water.
 */
using DryPits.Example;
using UnityEngine;
using Xunit;

namespace DryPits.Tests
{
	public class DryPitTests : HostedTest
	{
		/// <summary>
		/// The level Floating.GetLiquidLevel reports where there is no water at all.
		/// </summary>
		const float Dry = -10000f;

		[Fact]
		public void PitDugInlandStaysDryWithLocalWater()
		{
			StartWorld();
			Transform surface = Surface(Load(0, 0));
			DigPit();
			Host.Frames(5);

			Assert.Contains("First dry pit this session: zone 0,0 uses local water (", Output);
			Assert.Equal("DryPits water", surface.GetComponent<MeshFilter>().sharedMesh.name);
			// While the plugin draws the zone's water, the sea's box colliders are off and a mesh
			// collider takes their place.
			Assert.All(surface.GetComponents<BoxCollider>(), box => Assert.False(box.enabled));
			Assert.True(surface.GetComponent<MeshCollider>().enabled);
			Assert.Equal(Dry, LiquidAt(13, 0));
			// x = -20 is open sea, which keeps the sea level of 30.
			Assert.Equal(30f, LiquidAt(-20, 0));
		}

		// The pit's level after the channel has been open for a while at the given fill speed.
		float LevelAfterFlooding(float speed, int seconds)
		{
			StartWorld();
			Load(0, 0);
			// The speed is set before digging, so the channel floods at this rate from its first
			// frame.
			Plugin.FillSpeed.Value = speed;
			DigPit(channel: true);
			// Ten frames stand for one second here, so 20 seconds is 200 frames.
			Host.Frames(seconds * 10);
			float level = LiquidAt(13, 0);
			// Unloading through the helper also drops the zone from the list Dispose unloads, and
			// destroying the scene lets the next call start a new world.
			Unload(0, 0);
			Object.Destroy(scene);
			return level;
		}

		[Fact]
		public void ChannelFromTheSeaFloodsThePitFasterWithHigherFillSpeed()
		{
			float early = LevelAfterFlooding(1f, 8), normal = LevelAfterFlooding(1f, 20);
			float faster = LevelAfterFlooding(2f, 20), paused = LevelAfterFlooding(0f, 20);

			// The pit floor is 25 and the sea 30. Each level must lie between them, a longer time
			// or a higher speed must give at least 0.1 m more, and speed 0 must leave the pit dry.
			Assert.InRange(early, 25f, normal - 0.1f);
			Assert.InRange(normal, 25.5f, faster - 0.1f);
			Assert.InRange(faster, normal, 30f);
			Assert.Equal(Dry, paused);
		}

		[Fact]
		public void ChannelFillsThePitToSeaLevel()
		{
			StartWorld();
			Load(0, 0);
			Plugin.FillSpeed.Value = 10f;
			DigPit(channel: true);
			// At speed 10, 600 frames are enough for the pit to reach sea level.
			Host.Frames(600);

			Assert.InRange(LiquidAt(13, 0), 29.9f, 30f);
		}

		[Fact]
		public void RaisedSeaFloorIsLandForGood()
		{
			StartWorld();
			Load(0, 0);
			// The sea floor is first raised to 32, above the sea, and only then dug to 25. The dug
			// part stays dry, while x = -30 outside the raised area stays sea.
			TerrainComp.Level(-24, -6, -12, 6, 32f);
			Host.Frames(2);
			TerrainComp.Level(-20, -2, -16, 2, 25f);
			Host.Frames(2);

			Assert.Equal(Dry, LiquidAt(-18, 0));
			Assert.Equal(30f, LiquidAt(-30, 0));
		}

		[Fact]
		public void TurningOffRestoresVanillaWaterAtOnceAndOnBringsItBack()
		{
			StartWorld();
			Transform surface = Surface(Load(0, 0));
			Mesh sea = surface.GetComponent<MeshFilter>().sharedMesh;
			DigPit();
			Host.Frames(5);

			Plugin.Enabled.Value = false;
			// One frame is enough. The very same sea mesh returns, the boxes come back on, and the
			// mesh collider is removed.
			Host.Frames(1);
			Assert.Same(sea, surface.GetComponent<MeshFilter>().sharedMesh);
			Assert.All(surface.GetComponents<BoxCollider>(), box => Assert.True(box.enabled));
			Assert.Empty(surface.GetComponents<MeshCollider>());
			Assert.Equal(30f, LiquidAt(13, 0));

			Plugin.Enabled.Value = true;
			Host.Frames(1);
			Assert.Equal("DryPits water", surface.GetComponent<MeshFilter>().sharedMesh.name);
			Assert.Equal(Dry, LiquidAt(13, 0));
		}

		[Fact]
		public void PlanetWorldStaysVanillaAndSaysSoOnce()
		{
			// Starting with this global key makes the world a planet world.
			StartWorld("planetprototype_v1");
			Transform surface = Surface(Load(0, 0));
			DigPit();
			Host.Frames(5);

			Assert.Equal("sea", surface.GetComponent<MeshFilter>().sharedMesh.name);
			Assert.Equal(30f, LiquidAt(13, 0));
			// The message must appear on exactly one output line, even though several frames ran.
			Assert.Single(Output.Split('\n'), line => line.Contains("PlanetPrototype world: Dry Pits stays inactive here."));
		}

		[Fact]
		public void VerboseLogTellsWhenAZoneIsBackToVanilla()
		{
			StartWorld();
			Transform surface = Surface(Load(0, 0));
			Plugin.VerboseLog.Value = true;
			DigPit();
			Host.Frames(5);
			// Filling the pit back to 40, the ground's original height, leaves the zone with no
			// pit.
			TerrainComp.Level(10, -3, 16, 3, 40f);
			Host.Frames(5);

			Assert.Contains("[Info   :Dry Pits] zone 0,0 is back to vanilla water", Output);
			Assert.Equal("sea", surface.GetComponent<MeshFilter>().sharedMesh.name);
		}
	}
}
