// Stand-in for the game's dungeons, locations and monsters, which can't be had here. The host places
// the rooms and interiors; generating, loading and destroying only report them.
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class DungeonGenerator : MonoBehaviour
{
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Generate(int seed, ZoneSystem.SpawnMode mode)
	{
	}

	// A saved dungeon loads.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Spawn()
	{
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	void OnDestroy()
	{
	}
}

public sealed class Room : MonoBehaviour
{
	public Vector3Int m_size;
}

public sealed class Location : MonoBehaviour
{
	public bool m_hasInterior;
	public Transform m_interiorTransform;

	[MethodImpl(MethodImplOptions.NoInlining)]
	void Awake()
	{
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	void OnDestroy()
	{
	}
}

public sealed class Teleport : MonoBehaviour
{
}

public sealed class BaseAI : MonoBehaviour
{
	public bool m_avoidWater = true;

	// A monster that avoids water refuses a point below sea level.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool IsValidRandomMovePoint(Vector3 point)
	{
		return !m_avoidWater || point.y >= ZoneSystem.instance.m_waterLevel;
	}
}
