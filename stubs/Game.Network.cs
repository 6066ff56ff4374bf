// Stand-in for the game's network and save layer, which can't be had here: one peer's session with
// the world's ZDOs, the views and scene that tie them to objects, and the game's compression and
// stable hash. Only what the plugin and the host call.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct SimulationDistance
{
	public SimulationDistance(int area, int distantArea, bool includeDistant)
	{
	}
}

public struct ZDOID : IComparable<ZDOID>
{
	public long UserID;
	public uint ID;

	public ZDOID(long userID, uint id)
	{
		UserID = userID;
		ID = id;
	}

	public int CompareTo(ZDOID other)
	{
		return UserID != other.UserID ? UserID.CompareTo(other.UserID) : ID.CompareTo(other.ID);
	}
}

public sealed class ZDO
{
	public readonly ZDOID m_uid;
	public readonly Vector3 m_position;
	// (host) Settable to play another peer.
	public long m_owner;
	readonly int prefab;
	readonly Dictionary<string, byte[]> byteArrays = new Dictionary<string, byte[]>();

	internal ZDO(ZDOID uid, int prefab, Vector3 position)
	{
		m_uid = uid;
		this.prefab = prefab;
		m_position = position;
	}

	public uint DataRevision { get; private set; }

	public int GetPrefab()
	{
		return prefab;
	}

	public byte[] GetByteArray(string name, byte[] defaultValue = null)
	{
		byte[] value;
		return byteArrays.TryGetValue(name, out value) ? value : defaultValue;
	}

	public void Set(string name, byte[] value)
	{
		byteArrays[name] = value;
		DataRevision++;
	}
}

// The world's ZDOs, which outlive objects, zones and sessions.
public sealed class ZDOMan
{
	public static ZDOMan instance;
	public readonly long m_sessionID;
	internal readonly List<ZDO> objects = new List<ZDO>();
	uint nextId;

	// (host)
	public ZDOMan(long sessionID)
	{
		m_sessionID = sessionID;
		instance = this;
	}

	// (host) A new ZDO, owned by this peer.
	public ZDO CreateNewZDO(Vector3 position, int prefab)
	{
		ZDO zdo = new ZDO(new ZDOID(m_sessionID, ++nextId), prefab, position) { m_owner = m_sessionID };
		objects.Add(zdo);
		return zdo;
	}

	public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantObjects)
	{
		foreach (ZDO zdo in objects)
			if (ZoneSystem.GetZone(zdo.m_position).Equals(sector))
				sectorObjects.Add(zdo);
	}
}

public sealed class ZNetView : MonoBehaviour
{
	// The ZDO that ZNetScene hands to the instance it is creating.
	internal static ZDO handed;
	public bool m_persistent;
	ZDO zdo;

	void Awake()
	{
		zdo = handed ?? ZDOMan.instance.CreateNewZDO(transform.position, gameObject.name.GetStableHashCode());
		handed = null;
		if (ZNetScene.instance != null)
			ZNetScene.instance.instances[zdo] = this;
	}

	void OnDestroy()
	{
		if (zdo != null)
			ZNetScene.instance?.instances.Remove(zdo);
	}

	public bool IsValid()
	{
		return zdo != null;
	}

	public bool IsOwner()
	{
		return zdo != null && zdo.m_owner == ZDOMan.instance.m_sessionID;
	}

	public ZDO GetZDO()
	{
		return zdo;
	}

	// Drops this view's ZDO; the ZDO stays in the world.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void ResetZDO()
	{
		zdo = null;
	}
}

// A world session: it lives from Awake to OnDestroy and keeps one object for each ZDO of a loaded zone.
public sealed class ZNetScene : MonoBehaviour
{
	public static ZNetScene instance;
	Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
	internal readonly Dictionary<ZDO, ZNetView> instances = new Dictionary<ZDO, ZNetView>();

	[MethodImpl(MethodImplOptions.NoInlining)]
	void Awake()
	{
		instance = this;
		// The game's own prefab for terrain changes, kept inactive so it never wakes itself.
		GameObject holder = new GameObject("prefabs");
		holder.SetActive(false);
		holder.transform.SetParent(transform, false);
		GameObject terrain = new GameObject(TerrainComp.PrefabName);
		terrain.transform.SetParent(holder.transform, false);
		terrain.AddComponent<ZNetView>().m_persistent = true;
		terrain.AddComponent<TerrainComp>();
		m_namedPrefabs[TerrainComp.PrefabName.GetStableHashCode()] = terrain;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	void OnDestroy()
	{
		instance = null;
	}

	void Update()
	{
		CreateObjects();
	}

	public GameObject GetPrefab(int hash)
	{
		GameObject prefab;
		return m_namedPrefabs.TryGetValue(hash, out prefab) ? prefab : null;
	}

	// The ZDO is deleted, then the object destroyed.
	public void Destroy(GameObject go)
	{
		ZNetView view = go.GetComponent<ZNetView>();
		if (view != null && view.IsValid())
			ZDOMan.instance.objects.Remove(view.GetZDO());
		UnityEngine.Object.Destroy(go);
	}

	// An instance from its prefab for each ZDO of a loaded zone that has none.
	internal void CreateObjects()
	{
		foreach (ZDO zdo in ZDOMan.instance.objects.ToArray())
		{
			GameObject prefab;
			if (instances.ContainsKey(zdo) || !ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(zdo.m_position)) ||
				!m_namedPrefabs.TryGetValue(zdo.GetPrefab(), out prefab))
				continue;
			ZNetView.handed = zdo;
			UnityEngine.Object.Instantiate(prefab, zdo.m_position, Quaternion.identity);
		}
	}

	internal void RemoveZoneObjects(Vector2s zone)
	{
		foreach (KeyValuePair<ZDO, ZNetView> pair in new List<KeyValuePair<ZDO, ZNetView>>(instances))
			if (ZoneSystem.GetZone(pair.Key.m_position).Equals(zone))
			{
				instances.Remove(pair.Key);
				pair.Value.ResetZDO();
				UnityEngine.Object.Destroy(pair.Value.gameObject);
			}
	}
}

public sealed class ZNet
{
	public static ZNet instance;

	// (host)
	public ZNet()
	{
		instance = this;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void SaveWorld(bool sync)
	{
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Shutdown()
	{
	}
}

public static class StringExtensionMethods
{
	// FNV-1a over the characters: the same value in every run, unlike string.GetHashCode.
	public static int GetStableHashCode(this string str)
	{
		uint hash = 2166136261;
		foreach (char c in str)
			hash = unchecked((hash ^ c) * 16777619);
		return unchecked((int)hash);
	}
}

public static class Utils
{
	public static byte[] Compress(byte[] inputArray)
	{
		using (MemoryStream output = new MemoryStream())
		{
			using (GZipStream zip = new GZipStream(output, CompressionLevel.Optimal))
				zip.Write(inputArray, 0, inputArray.Length);
			return output.ToArray();
		}
	}

	public static byte[] Decompress(byte[] inputArray)
	{
		using (GZipStream zip = new GZipStream(new MemoryStream(inputArray), CompressionMode.Decompress))
		using (MemoryStream output = new MemoryStream())
		{
			zip.CopyTo(output);
			return output.ToArray();
		}
	}
}
