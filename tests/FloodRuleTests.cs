using System;
using DryPits.Example;
using UnityEngine;
using Xunit;

namespace DryPits.Tests
{
	public class FloodRuleTests : HostedTest
	{
		[Fact]
		public void PitAcrossAZoneBorderFillsOnBothSides()
		{
			StartWorld();
			Load(0, 0);
			Load(0, 1);
			Plugin.FillSpeed.Value = 10f;
			// The pit spans z = 32, the border; only zone 0,0 has the channel to the sea.
			TerrainComp.Level(-6, 29, -2, 35, 25f);
			TerrainComp.Level(-8, 30, -7, 30, 25f);
			Host.Frames(300);

			Assert.InRange(LiquidAt(-4, 30), 29.9f, 30f);
			Assert.InRange(LiquidAt(-4, 32), 29.9f, 30f);
			Assert.InRange(LiquidAt(-4, 32.5f), 29.9f, 30f);
			Assert.InRange(LiquidAt(-4, 34), 29.9f, 30f);
		}

		[Fact]
		public void DepthIsCappedAtSeaLevel()
		{
			float[] ground = new float[FloodPage.Count], original = new float[FloodPage.Count];
			Array.Fill(ground, 10f);
			Array.Fill(original, 10f);
			ground[100] = -3f;
			FloodGrid grid = new FloodGrid();
			FloodPage page = grid.UpdateGround(0, 0, ground, original, true);
			page.Depth[100] = 8f;
			page.Depth[200] = 1f;
			grid.UpdateGround(0, 0, ground, original, true);

			Assert.Equal(3f, page.Depth[100]);
			Assert.Equal(0f, page.Depth[200]);

			// Ground raised to just above sea level is no pit any more and keeps no water.
			ground[100] = 0.001f;
			grid.UpdateGround(0, 0, ground, original, true);
			Assert.Equal(0f, page.Depth[100]);
		}

		[Fact]
		public void PipeGivesNoFlowBelowItsCrestOrAgainstTheHead()
		{
			Assert.Equal(0f, FloodMath.Pipe(1f, 0.02f, -1f, -2f, -0.5f));
			Assert.Equal(0f, FloodMath.Pipe(1f, 0.02f, -1f, -0.5f, -3f));
			Assert.Equal(0.049f, FloodMath.Pipe(0f, 0.02f, 0f, -0.5f, -0.5f), 4);
			// The cap: one step moves at most half the head.
			Assert.Equal(12.5f, FloodMath.Pipe(100f, 0.02f, 0f, -0.5f, -0.5f));
		}

		[Fact]
		public void SurfaceMeshHasTrianglesOnlyAroundPondSamples()
		{
			StartWorld();
			Transform surface = Surface(Load(0, 0));
			DigPit();
			Host.Frames(5);

			// The sea west of x = -8 is drawn; the dry pit and the land are not.
			Mesh mesh = surface.GetComponent<MeshFilter>().sharedMesh;
			Assert.NotEmpty(mesh.triangles);
			foreach (Vector3 v in mesh.vertices)
				Assert.InRange(surface.TransformPoint(v).x, -32f, -8f);
		}
	}
}
