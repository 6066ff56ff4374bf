/*
 * Tests dungeon volumes, the spaces where the game reports no water even below sea level. Rooms
 * from a DungeonGenerator are added on a full generation or a Spawn and removed with the
 * generator, but rooms high in the sky are skipped. A location's interior gives one box per active
 * part that holds no Teleport. Turned rooms are checked along their own axes, and a room that
 * crosses a zone border is listed for both zones.
 */
using DryPits.Example;
using UnityEngine;
using Xunit;

namespace DryPits.Tests
{
	public class DungeonTests : HostedTest
	{
		const float Dry = -10000f;

		// A generator holding one 8 x 4 x 8 room at a point, turned about the vertical axis.
		static DungeonGenerator Dungeon(Vector3 room, float yaw = 0f)
		{
			GameObject root = new GameObject("Dungeon");
			// The root sits at the room's height, and the room child is then placed at its world
			// position.
			root.transform.localPosition = new Vector3(0f, room.y, 0f);
			GameObject child = new GameObject("Room");
			child.transform.SetParent(root.transform, false);
			child.transform.position = room;
			child.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
			// An 8 x 4 x 8 room reaches 4 m either side horizontally and 2 m up and down from its
			// centre.
			child.AddComponent<Room>().m_size = new Vector3Int(8, 4, 8);
			return root.AddComponent<DungeonGenerator>();
		}

		// An interior part with one 10 x 6 x 10 mesh.
		static GameObject Part(Transform interior, Vector3 local)
		{
			GameObject part = new GameObject("Part");
			part.transform.SetParent(interior, false);
			part.transform.localPosition = local;
			GameObject shape = new GameObject("Mesh");
			shape.transform.SetParent(part.transform, false);
			// Only the bounds are given, so each part's box is 10 x 6 x 10 around its position.
			shape.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(10f, 6f, 10f)) };
			shape.AddComponent<MeshRenderer>();
			return part;
		}

		void StartWorldWithZone()
		{
			StartWorld();
			Load(0, 0);
			// One frame lets the zone's water come up before any dungeon is made.
			Host.Frames(1);
		}

		[Fact]
		public void GeneratedRoomsNearSeaLevelAreDryUntilTheGeneratorGoes()
		{
			StartWorldWithZone();
			DungeonGenerator generator = Dungeon(new Vector3(20f, 29f, 10f));
			generator.Generate(7, ZoneSystem.SpawnMode.Client);
			// A Client generation adds no room, so the point stays at sea level.
			Assert.Equal(30f, LiquidAt(20, 10, 28));

			generator.Generate(7, ZoneSystem.SpawnMode.Full);
			Assert.Equal(Dry, LiquidAt(20, 10, 28));
			// x = 30 is 10 m from the room's centre, past its 4 m half-width.
			Assert.Equal(30f, LiquidAt(30, 10, 28));
			Object.Destroy(generator.gameObject);
			Assert.Equal(30f, LiquidAt(20, 10, 28));

			// A saved dungeon loading.
			Dungeon(new Vector3(20f, 29f, 10f)).Spawn();
			// Spawn brings back the room, as a saved dungeon does.
			Assert.Equal(Dry, LiquidAt(20, 10, 28));
			int rooms = DungeonVolumes.Count;
			// A dungeon at height 3500 counts as being in the sky and adds no room volume.
			Dungeon(new Vector3(20f, 3500f, 10f)).Generate(7, ZoneSystem.SpawnMode.Full);
			Assert.Equal(rooms, DungeonVolumes.Count);
		}

		[Fact]
		public void LocationInteriorGetsABoxPerActivePartWithoutTeleports()
		{
			StartWorldWithZone();
			GameObject root = new GameObject("Location");
			// The root stays inactive until the Location and its interior are in place, so
			// everything becomes active together.
			root.SetActive(false);
			GameObject interior = new GameObject("Interior");
			interior.transform.SetParent(root.transform, false);
			interior.transform.localPosition = new Vector3(20f, 28f, -10f);
			Part(interior.transform, Vector3.zero);
			Part(interior.transform, new Vector3(0f, 0f, 15f)).AddComponent<Teleport>();
			Part(interior.transform, new Vector3(0f, 0f, -15f)).SetActive(false);
			root.AddComponent<Location>().m_hasInterior = true;
			root.SetActive(true);

			// The point is at the first part, whose box spans y 25 to 31 around 28. The point at z
			// = 5 holds the Teleport part, and the point at z = -25 holds the inactive part.
			Assert.Equal(Dry, LiquidAt(20, -10, 27));
			Assert.Equal(30f, LiquidAt(20, 5, 27));
			Assert.Equal(30f, LiquidAt(20, -25, 27));
			Object.Destroy(root);
			Assert.Equal(30f, LiquidAt(20, -10, 27));
		}

		[Fact]
		public void MonstersThatAvoidWaterMayWanderInDungeonRooms()
		{
			StartWorldWithZone();
			Dungeon(new Vector3(20f, 29f, 10f)).Generate(7, ZoneSystem.SpawnMode.Full);
			BaseAI monster = new GameObject("Monster").AddComponent<BaseAI>();

			Assert.True(monster.IsValidRandomMovePoint(new Vector3(20f, 28f, 10f)));
			Assert.False(monster.IsValidRandomMovePoint(new Vector3(-20f, 28f, 10f)));
			// The monster still avoids water, yet may pick a point inside a room, whereas the same
			// point at x = -20 lies in the sea and is refused.
			Assert.True(monster.m_avoidWater);
		}

		[Fact]
		public void TurnedRoomContainsPointsAlongItsOwnAxesOnly()
		{
			StartWorld();
			// Turned by 45 degrees, the room's 4 m half-widths lie along the diagonals.
			Dungeon(new Vector3(0f, 29f, 0f), 45f).Generate(7, ZoneSystem.SpawnMode.Full);

			// 3.9 m along both of the room's own axes: inside, near its corner.
			Assert.True(DungeonVolumes.Contains(new Vector3(0f, 29f, 3.9f * 1.4142f), 0f));
			// Inside the room's world-aligned bounds, but 5.7 m along its forward axis.
			Assert.False(DungeonVolumes.Contains(new Vector3(4f, 29f, 4f), 0f));
		}

		[Fact]
		public void RoomAcrossAZoneBorderIsFoundFromTheNextZone()
		{
			StartWorld();
			// The room spans x 26 to 34, across the border at x = 32 between zones 0,0 and 1,0.
			Dungeon(new Vector3(30f, 29f, 0f)).Generate(7, ZoneSystem.SpawnMode.Full);

			Assert.True(DungeonVolumes.Contains(new Vector3(33f, 29f, 0f), 0f));
			Assert.Contains(FloodGrid.Key(1, 0), DungeonVolumes.WaterZones);
		}
	}
}
