/*
 * Tests the water records, network objects that carry a zone's flood levels between sessions and
 * peers. Records are found in sector 0,0 by their prefab hash. Their payload is decompressed and
 * deserialized, then compared with a capture of the live page. The tests cover when a record is
 * created and written, restoring after an unload or a new session, records of another peer, two
 * records in one zone, damaged payloads and ZoneState's own encoding.
 */
using System;
using System.Collections.Generic;
using DryPits.Example;
using UnityEngine;
using Xunit;

namespace DryPits.Tests
{
	public class WaterRecordTests : HostedTest
	{
		/// <summary>
		/// Any owner other than the local peer makes a record count as another peer's.
		/// </summary>
		const long OtherPeer = 2;

		static List<ZDO> Records()
		{
			List<ZDO> found = new List<ZDO>();
			ZDOMan.instance.FindSectorObjects(new Vector2s(0, 0), new SimulationDistance(0, 0, false), found, null);
			// Only water records count, whatever else sits in the sector.
			return found.FindAll(zdo => zdo.GetPrefab() == WaterRecord.PrefabHash);
		}

		static short[] Stored(ZDO record)
		{
			return ZoneState.Deserialize(Utils.Decompress(record.GetByteArray(WaterRecord.PayloadKey, null))).Levels;
		}

		static short[] Live()
		{
			return ZoneState.Capture(DryPitsSystem.Grid.Page(0, 0)).Levels;
		}

		// As another peer: a new record in zone 0,0, or a write to one, with every pit sample's water
		// surface at the given height below sea level.
		static ZDO WriteAsOtherPeer(ZDO record, float below)
		{
			FloodPage page = DryPitsSystem.Grid.Page(0, 0);
			ZoneState state = ZoneState.Capture(page);
			for (int i = 0; i < FloodPage.Count; i++)
				if (page.IsNode(i))
					state.Levels[i] = (short)(-below * 1000);
			if (record == null)
			{
				record = ZDOMan.instance.CreateNewZDO(new Vector3(0f, 30f, 0f), WaterRecord.PrefabHash);
				// Giving the record a foreign owner makes the local peer treat it as another
				// peer's.
				record.m_owner = OtherPeer;
			}
			record.Set(WaterRecord.PayloadKey, Utils.Compress(state.Serialize()));
			return record;
		}

		// A frame that does not write the record, so the zone's water is ahead of it.
		static void FrameWithoutFlush(ZDO record)
		{
			// This repeats until a frame leaves the record's revision unchanged, so the live water
			// has moved on while the record has not.
			uint revision;
			do
			{
				revision = record.DataRevision;
				Host.Frames(1);
			}
			while (record.DataRevision != revision);
			Assert.NotEqual(Live(), Stored(record));
		}

		[Fact]
		public void FloodedZoneGetsOneRecordWrittenEverySecondAndBeforeSavesAndUnload()
		{
			StartWorld();
			Load(0, 0);
			Plugin.VerboseLog.Value = true;
			DigPit(channel: true);
			Host.Frames(45);
			// After 45 frames of flooding there is still no record, and one appears within the
			// next 10.
			Assert.Empty(Records());

			Host.Frames(10);
			ZDO record = Assert.Single(Records());
			Assert.Contains("zone 0,0: water record created", Output);
			uint revision = record.DataRevision;
			Host.Frames(11);
			// Eleven frames allow one or two writes, in line with one write per second at ten
			// frames a second.
			Assert.InRange(record.DataRevision, revision + 1, revision + 2);

			FrameWithoutFlush(record);
			// Each of the save, the shutdown and the unload must bring the record up to date at
			// once.
			ZNet.instance.SaveWorld(true);
			Assert.Equal(Live(), Stored(record));
			FrameWithoutFlush(record);
			ZNet.instance.Shutdown();
			Assert.Equal(Live(), Stored(record));
			FrameWithoutFlush(record);
			short[] live = Live();
			Unload(0, 0);
			Assert.Equal(live, Stored(record));
		}

		void AssertWaterAsBefore(float flooded)
		{
			Host.Frames(1);
			Assert.Equal(flooded, LiquidAt(13, 0), 2);
			Assert.Equal(-10000f, LiquidAt(12, 22));
			Assert.Equal(-10000f, LiquidAt(-18, -12));
		}

		[Fact]
		public void ZoneWaterIsRestoredAfterUnloadAndInANewSession()
		{
			StartWorld();
			Load(0, 0);
			Plugin.FillSpeed.Value = 10f;
			DigPit(channel: true);
			// A second pit with no channel and the raised, then dug, sea floor must both still be
			// dry after restoring.
			TerrainComp.Level(10, 20, 14, 24, 25f);
			// Sea floor raised to land, then dug behind a rim of it.
			TerrainComp.Level(-24, -16, -12, -8, 32f);
			Host.Frames(1);
			TerrainComp.Level(-20, -14, -16, -10, 25f);
			Host.Frames(300);
			float flooded = LiquidAt(13, 0);
			Assert.InRange(flooded, 29.9f, 30f);

			Unload(0, 0);
			Load(0, 0);
			AssertWaterAsBefore(flooded);

			// Shutting down, unloading and starting a new session leave only the record to carry
			// the water over.
			ZNet.instance.Shutdown();
			Unload(0, 0);
			UnityEngine.Object.Destroy(scene);
			scene = Host.StartSession();
			Load(0, 0);
			AssertWaterAsBefore(flooded);
		}

		[Fact]
		public void RecordOfAnotherPeerIsAppliedAndDecidesTheZone()
		{
			StartWorld();
			Load(0, 0);
			DigPit();
			Host.Frames(5);
			// A level 0 m below means sea level, so the dry pit reads 30, and the local page gives
			// up authority.
			ZDO record = WriteAsOtherPeer(null, 0f);
			Host.Frames(2);

			Assert.Equal(30f, LiquidAt(13, 0));
			Assert.False(DryPitsSystem.Grid.Page(0, 0).Authority);
			WriteAsOtherPeer(record, 2.5f);
			Host.Frames(2);
			Assert.Equal(27.5f, LiquidAt(13, 0), 3);
			Host.Frames(60);
			// Even after 60 frames the zone still has only the other peer's record, and none of
			// its own.
			Assert.Single(Records());
		}

		[Fact]
		public void OfTwoRecordsInAZoneTheSmallerIdWinsAndTheLosersOwnerDestroysIt()
		{
			StartWorld();
			Load(0, 0);
			DigPit(channel: true);
			Host.Frames(60);
			ZDO first = Assert.Single(Records());

			ZDO mine = ZDOMan.instance.CreateNewZDO(new Vector3(1f, 30f, 1f), WaterRecord.PrefabHash);
			ZDO theirs = ZDOMan.instance.CreateNewZDO(new Vector3(2f, 30f, 2f), WaterRecord.PrefabHash);
			theirs.m_owner = OtherPeer;
			Host.Frames(2);

			// The first record has the smallest id and wins. Of the losers, the local peer
			// destroys the one it owns, but not the one owned by the other peer.
			Assert.Equal(new[] { first, theirs }, Records());
			Assert.True(DryPitsSystem.Grid.Page(0, 0).Authority);
		}

		[Fact]
		public void DamagedRecordIsIgnoredAndTheZoneKeepsItsWater()
		{
			StartWorld();
			Load(0, 0);
			DigPit();
			Host.Frames(5);
			ZDO record = WriteAsOtherPeer(null, 1f);
			Host.Frames(1);

			// After the damaged write, the zone keeps 29, the 1 m below from the earlier write.
			record.Set(WaterRecord.PayloadKey, new byte[] { 31, 139, 8, 0, 1, 2, 3 });
			Host.Frames(1);
			Assert.Contains("zone 0,0: ignored a damaged water record", Output);
			Assert.Equal(29f, LiquidAt(13, 0), 3);
		}

		[Fact]
		public void ZoneStateRoundTripKeepsLevelsAndReclaimedFlags()
		{
			ZoneState state = new ZoneState();
			Array.Fill(state.Levels, ZoneState.Dry);
			state.Levels[7] = -1300;
			// The extreme short value and the last index check that the ends of the arrays
			// survive.
			state.Levels[FloodPage.Count - 1] = -32767;
			state.Reclaimed[9] = true;
			state.Reclaimed[FloodPage.Count - 1] = true;

			ZoneState back = ZoneState.Deserialize(state.Serialize());
			Assert.Equal(state.Levels, back.Levels);
			Assert.Equal(state.Reclaimed, back.Reclaimed);
			// A state with water levels is not trivial.
			Assert.False(back.Trivial);
		}

		[Fact]
		public void ZoneStateRejectsAnotherVersionOrStrideAndShortData()
		{
			byte[] data = new ZoneState().Serialize();
			byte[] version = (byte[])data.Clone(), stride = (byte[])data.Clone();
			// Changing only the version byte or the stride byte must make Deserialize refuse the
			// data, and so must data that is too short.
			version[0] = 2;
			stride[4] = 64;

			Assert.Null(ZoneState.Deserialize(version));
			Assert.Null(ZoneState.Deserialize(stride));
			Assert.Null(ZoneState.Deserialize(new byte[7]));
			Assert.Null(ZoneState.Deserialize(data[..100]));
		}

		[Fact]
		public void ZoneStateDepthNeverRisesAboveSeaLevel()
		{
			ZoneState state = new ZoneState();
			state.Levels[0] = -1300;
			state.Levels[1] = ZoneState.Dry;

			// A level of -1300 is 1.3 m below the sea. With the ground at -3 the depth is 1.7, and
			// with the ground at -1, above that surface, it is 0.
			Assert.Equal(1.7f, state.DepthAt(0, -3f), 4);
			Assert.Equal(0f, state.DepthAt(0, -1f));
			Assert.Equal(0f, state.DepthAt(0, 0f));
			Assert.Equal(0f, state.DepthAt(1, -3f));
			// Levels above sea level, as a damaged writer might store them, are cut at sea level.
			state.Levels[0] = 500;
			// A level of 500 is cut at sea level 0, so over ground at -3 the depth is 3.
			Assert.Equal(3f, state.DepthAt(0, -3f));
		}
	}
}
