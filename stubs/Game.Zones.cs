// Stand-in for the game's world, zones, terrain and water, which can't be had here: a zone is
// loaded with its heightmap and flat sea, the ground comes from the host's height function, and the
// hoe and pickaxe level it through a terrain compiler. Only what the plugin and the host call.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2s
{
	public int x, y;

	public Vector2s(int x, int y)
	{
		this.x = x;
		this.y = y;
	}
}

public sealed class World
{
	public bool m_menu;
	public List<string> m_startingGlobalKeys = new List<string>();
}

public sealed class WorldGenerator
{
	public static WorldGenerator instance;
	public World m_world;
	readonly Func<float, float, float> groundHeight;

	// (host) The world and its ground height at (x, z).
	public WorldGenerator(World world, Func<float, float, float> groundHeight)
	{
		m_world = world;
		this.groundHeight = groundHeight;
		instance = this;
	}

	internal float GetHeight(float x, float z)
	{
		return groundHeight(x, z);
	}
}

public sealed class ZoneSystem
{
	public enum SpawnMode { Full, Client, Ghost }

	public static ZoneSystem instance;
	public float m_waterLevel = 30f;
	internal readonly Dictionary<Vector2s, Heightmap> zones = new Dictionary<Vector2s, Heightmap>();

	// (host)
	public ZoneSystem()
	{
		instance = this;
	}

	// Zone n covers [64n - 32, 64n + 32) on x and z.
	public static Vector2s GetZone(Vector3 point)
	{
		return new Vector2s(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));
	}

	public bool IsZoneLoaded(Vector2s zone)
	{
		return zones.ContainsKey(zone);
	}

	// (host) The zone's root with its heightmap and water, then its network objects, then its ground.
	public GameObject LoadZone(Vector2s zone)
	{
		GameObject root = new GameObject("Zone " + zone.x + "," + zone.y);
		root.transform.localPosition = new Vector3(zone.x * 64f, 0f, zone.y * 64f);
		Heightmap heightmap = Child(root, "Heightmap").AddComponent<Heightmap>();
		GameObject water = Child(root, "WaterVolume");
		GameObject surface = Child(water, "WaterSurface");
		surface.transform.localPosition = new Vector3(0f, m_waterLevel, 0f);
		surface.transform.localScale = new Vector3(32f, 1f, 32f);
		// A flat sea over the whole zone: the surface's own -1..1 square.
		Mesh sea = new Mesh { name = "sea" };
		sea.SetVertices(new List<Vector3> { new Vector3(-1f, 0f, -1f), new Vector3(1f, 0f, -1f), new Vector3(-1f, 0f, 1f), new Vector3(1f, 0f, 1f) });
		sea.SetTriangles(new List<int> { 0, 2, 1, 1, 2, 3 }, 0, true);
		surface.AddComponent<MeshFilter>().sharedMesh = sea;
		surface.AddComponent<BoxCollider>();
		WaterVolume volume = water.AddComponent<WaterVolume>();
		volume.m_heightmap = heightmap;
		volume.m_waterSurface = surface.AddComponent<MeshRenderer>();
		zones[zone] = heightmap;
		ZNetScene.instance?.CreateObjects();
		heightmap.Generate();
		return root;
	}

	// (host) The zone's network objects go first, then its root.
	public void UnloadZone(Vector2s zone)
	{
		ZNetScene.instance?.RemoveZoneObjects(zone);
		UnityEngine.Object.Destroy(zones[zone].transform.parent.gameObject);
		zones.Remove(zone);
	}

	static GameObject Child(GameObject parent, string name)
	{
		GameObject child = new GameObject(name);
		child.transform.SetParent(parent.transform, false);
		return child;
	}
}

public sealed class Heightmap : MonoBehaviour
{
	public int m_width = 64;
	public float m_scale = 1f;
	// 65 x 65 samples row by row along x, relative to the heightmap's y.
	List<float> m_heights = new List<float>();

	public bool IsDistantLod
	{
		get { return false; }
	}

	// (host) Fresh base heights from the world, with the zone's terrain changes over them.
	public void Generate()
	{
		Vector3 pos = transform.position;
		int size = m_width + 1;
		float[] baseHeights = new float[size * size];
		for (int i = 0; i < baseHeights.Length; i++)
			baseHeights[i] = WorldGenerator.instance.GetHeight(pos.x - 32f + i % size, pos.z - 32f + i / size) - pos.y;
		TerrainComp comp = TerrainComp.FindTerrainCompiler(pos);
		if (comp != null)
			comp.ApplyToHeightmap(baseHeights, this);
		else
			Store(baseHeights);
		RebuildCollisionMesh();
	}

	internal void Store(float[] heights)
	{
		m_heights = new List<float>(heights);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void RebuildCollisionMesh()
	{
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	void OnDestroy()
	{
	}
}

// One per modified zone. Its changes live in its ZDO, so they outlast the zone and the session.
public sealed class TerrainComp : MonoBehaviour
{
	internal const string PrefabName = "_TerrainCompiler";
	const string DataKey = "TCData";
	static readonly List<TerrainComp> loaded = new List<TerrainComp>();
	ZNetView nview;
	// Each sample's levelled height relative to the heightmap, NaN where untouched.
	float[] levels;

	void Awake()
	{
		nview = GetComponent<ZNetView>();
		levels = new float[65 * 65];
		byte[] data = nview.GetZDO().GetByteArray(DataKey, null);
		if (data != null)
			Buffer.BlockCopy(data, 0, levels, 0, data.Length);
		else
			Array.Fill(levels, float.NaN);
		loaded.Add(this);
	}

	void OnDestroy()
	{
		loaded.Remove(this);
	}

	public static TerrainComp FindTerrainCompiler(Vector3 point)
	{
		Vector2s zone = ZoneSystem.GetZone(point);
		return loaded.Find(c => ZoneSystem.GetZone(c.transform.position).Equals(zone));
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void ApplyToHeightmap(float[] baseHeights, Heightmap hm)
	{
		float[] heights = new float[baseHeights.Length];
		for (int i = 0; i < heights.Length; i++)
			heights[i] = float.IsNaN(levels[i]) ? baseHeights[i] : levels[i];
		hm.Store(heights);
	}

	// (host) The hoe and pickaxe: levels the samples x0..x1, z0..z1 (world metres) to a height, in
	// every loaded zone that holds them; a zone's edge row is shared with its neighbour.
	public static void Level(int x0, int z0, int x1, int z1, float height)
	{
		foreach (Heightmap hm in new List<Heightmap>(ZoneSystem.instance.zones.Values))
		{
			Vector3 pos = hm.transform.position;
			int ox = (int)pos.x - 32, oz = (int)pos.z - 32;
			int ax = Math.Max(x0, ox), bx = Math.Min(x1, ox + 64), az = Math.Max(z0, oz), bz = Math.Min(z1, oz + 64);
			if (ax > bx || az > bz)
				continue;
			TerrainComp comp = FindTerrainCompiler(pos);
			if (comp == null)
				comp = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(PrefabName.GetStableHashCode()),
					pos, Quaternion.identity).GetComponent<TerrainComp>();
			for (int z = az; z <= bz; z++)
				for (int x = ax; x <= bx; x++)
					comp.levels[(z - oz) * 65 + x - ox] = height - pos.y;
			byte[] data = new byte[comp.levels.Length * 4];
			Buffer.BlockCopy(comp.levels, 0, data, 0, data.Length);
			comp.nview.GetZDO().Set(DataKey, data);
			hm.Generate();
		}
	}
}

public sealed class WaterVolume : MonoBehaviour
{
	public Heightmap m_heightmap;
	public MeshRenderer m_waterSurface;

	// The sea level, no waves.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public float GetWaterSurface(Vector3 point, float waveFactor = 1f)
	{
		return ZoneSystem.instance.m_waterLevel;
	}
}

public enum LiquidType { Water, Tar, All }

public static class Floating
{
	// The water surface of the loaded zone at that point, else far below everything.
	public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
	{
		Heightmap hm;
		if (!ZoneSystem.instance.zones.TryGetValue(ZoneSystem.GetZone(p), out hm))
			return -10000f;
		return hm.transform.parent.GetComponentInChildren<WaterVolume>(true).GetWaterSurface(p, waveFactor);
	}
}
