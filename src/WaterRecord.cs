/*
 * Keeps one network-persistent byte payload per zone and tells DryPitsSystem when that payload
 * changes. RegisterPrefab adds an inactive template to the scene's prefab table under PrefabHash,
 * so saved or remote objects of this kind can be created. Each instance retries registration from
 * Awake and Update until its network view is valid, then records its zone. After that, Update
 * polls the object's data revision and reports any revision it has not yet seen. Write records its
 * own revision, so a local write is not reported back as a change.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DryPits;

public sealed class WaterRecord : MonoBehaviour
{
    internal const string PrefabName = "DryPits_WaterState";
    internal const string PayloadKey = "drypits_state_v1";
    internal static readonly int PrefabHash = PrefabName.GetStableHashCode();
    /// <summary>
    /// Gives write access to the scene's private hash-to-prefab table that RegisterPrefab adds to.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> namedPrefabs =
        AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");

    internal ZNetView View;
    internal int Zx;
    internal int Zz;
    internal bool Registered;
    internal bool Rejected;
    /// <summary>
    /// Placeholder until TryRegister records the revision that exists when the object registers.
    /// </summary>
    private uint seenRevision = uint.MaxValue;

    internal bool Valid => View != null && View.IsValid();
    internal bool Owned => Valid && View.IsOwner();
    internal ZDOID Uid => View.GetZDO().m_uid;

    internal static void RegisterPrefab(ZNetScene scene)
    {
        GameObject holder = new GameObject("DryPits prefabs");
        // Keeping the parent inactive stops the template's own Awake from running, so the template
        // never registers itself.
        holder.SetActive(false);
        holder.transform.SetParent(scene.transform, false);
        GameObject prefab = new GameObject(PrefabName);
        prefab.transform.SetParent(holder.transform, false);
        // Persistent, so the payload is saved with the world.
        prefab.AddComponent<ZNetView>().m_persistent = true;
        prefab.AddComponent<WaterRecord>();
        namedPrefabs(scene)[PrefabHash] = prefab;
    }

    private void Awake()
    {
        TryRegister();
    }

    private void Update()
    {
        if (!Registered)
        {
            // Once rejected, the record stops trying to register and stays idle.
            if (!Rejected)
                TryRegister();
            return;
        }
        if (!Valid)
            return;
        uint revision = View.GetZDO().DataRevision;
        if (revision == seenRevision)
            return;
        seenRevision = revision;
        DryPitsSystem.RecordChanged(this);
    }

    private void OnDestroy()
    {
        DryPitsSystem.UnregisterRecord(this);
    }

    private void TryRegister()
    {
        if (View == null)
            View = GetComponent<ZNetView>();
        if (!Valid)
            return;
        Vector2s zone = ZoneSystem.GetZone(transform.position);
        Zx = zone.x;
        Zz = zone.y;
        // Recording the current revision means data that already exists is not reported as a
        // change on the first Update.
        seenRevision = View.GetZDO().DataRevision;
        DryPitsSystem.RegisterRecord(this);
    }

    internal byte[] Read()
    {
        // Null if the view is invalid or the key was never set.
        return Valid ? View.GetZDO().GetByteArray(PayloadKey, null) : null;
    }

    internal void Write(byte[] payload)
    {
        ZDO zdo = View.GetZDO();
        zdo.Set(PayloadKey, payload);
        // Without this, the next Update would see the new revision and report this record's own
        // write.
        seenRevision = zdo.DataRevision;
    }
}
