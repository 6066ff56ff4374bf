/*
 * Tracks terrain heightmaps per 64-metre zone and feeds their current and untouched heights, made
 * relative to sea level, into a shared flood grid. Each frame it steps that grid and shows a local
 * water mesh wherever a zone's water differs from the planet's. Each zone's state is stored in a
 * networked water record, and whoever owns the record simulates the zone. HeightsChanged creates a
 * zone binding. Tick then drives authority, stepping, mesh updates, record creation and a periodic
 * flush, while RegisterRecord, UnregisterRecord and RecordChanged attach records to bindings and
 * apply their contents. DungeonVolumes collects boxes for dungeon rooms and interiors, files them
 * by zone, and marks the zones where a room spans sea level. FloodPage holds one zone's sample
 * arrays, and FloodMath holds the damped per-pipe flow update.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DryPits
{
    internal static class DryPitsSystem
    {
        // Dry Pits does nothing at all in the planet test world.
        private const string PlanetWorldKey = "planetprototype_v1";
        /// <summary>
        /// Samples per side of a zone page: 64 metres at one sample per metre, plus the edge sample
        /// shared with the next zone.
        /// </summary>
        private const int Size = FloodPage.Size;
        private const float Spacing = 64f; // zone size in metres
        /// <summary>
        /// Seconds between terrain compiler lookups in IsAuthority while a zone has no valid
        /// record.
        /// </summary>
        private const float LookupPeriod = 1f;
        /// <summary>
        /// Minimum seconds between two mesh rebuilds of one zone, so each zone redraws at most five
        /// times a second.
        /// </summary>
        private const float VisualPeriod = 0.2f;
        /// <summary>
        /// Seconds between FlushAll calls made from Tick.
        /// </summary>
        private const float FlushPeriod = 1f;
        /// <summary>
        /// Seconds a binding must exist before it may create a record, measured from
        /// Binding.LoadedAt.
        /// </summary>
        private const float RecordGrace = 5f;
        /// <summary>
        /// Seconds between two record creation attempts for one zone.
        /// </summary>
        private const float RecordRetry = 2f;

        internal static readonly FloodGrid Grid = new FloodGrid();
        /// <summary>
        /// One binding per zone key; a zone whose heightmap is replaced gets a new binding, and the
        /// old one is released first.
        /// </summary>
        private static readonly Dictionary<long, Binding> bindings = new Dictionary<long, Binding>();
        /// <summary>
        /// Reverse lookup from heightmap to zone key, so HeightmapDestroyed can find the binding.
        /// </summary>
        private static readonly Dictionary<Heightmap, long> zoneOf = new Dictionary<Heightmap, long>();
        // The untouched vanilla heights of each heightmap, which the sea floor is computed from.
        private static readonly Dictionary<Heightmap, float[]> baseHeights = new Dictionary<Heightmap, float[]>();
        // One water record per zone, shared by everyone in the session.
        private static readonly Dictionary<long, WaterRecord> records = new Dictionary<long, WaterRecord>();
        /// <summary>
        /// Lets BeforeViewReset find a record from the network view being reset.
        /// </summary>
        private static readonly Dictionary<ZNetView, WaterRecord> recordViews = new Dictionary<ZNetView, WaterRecord>();
        /// <summary>
        /// Losing records that this client owns; they are destroyed on the next Tick by
        /// RemoveDuplicates, not while registration is running.
        /// </summary>
        private static readonly List<WaterRecord> duplicates = new List<WaterRecord>();
        /// <summary>
        /// Accessor for the heightmap's private height list, read in HeightsChanged after each
        /// compile.
        /// </summary>
        private static readonly AccessTools.FieldRef<Heightmap, List<float>> heightsOf =
            AccessTools.FieldRefAccess<Heightmap, List<float>>("m_heights");
        /// <summary>
        /// Scratch arrays reused by every HeightsChanged call, so no arrays are allocated per
        /// compile.
        /// </summary>
        private static readonly float[] groundBuffer = new float[Size * Size];
        private static readonly float[] originalBuffer = new float[Size * Size];
        /// <summary>
        /// Scratch list for FindSectorObjects in CreateRecordIfNeeded.
        /// </summary>
        private static readonly List<ZDO> sectorObjects = new List<ZDO>();
        // True only while at least one tracked zone has local water that differs from the planet's.
        internal static bool QueryActive;
        /// <summary>
        /// The world instance that worldAllowed was computed for; null forces a fresh check.
        /// </summary>
        private static World checkedWorld;
        private static bool worldAllowed;
        /// <summary>
        /// True while the mod is disabled or the world is refused; meshes are restored once on
        /// entering this state.
        /// </summary>
        private static bool suspended;
        /// <summary>
        /// Makes only the first zone with local water in a session go to the log.
        /// </summary>
        private static bool announced;
        private static float nextFlush;

        /// <summary>
        /// Returns false until the network, zone system and world generator exist. The answer is
        /// cached for each world instance, so the inactive message is logged once per refused
        /// world. Menu worlds are refused without a message.
        /// </summary>
        private static bool WorldAllowed()
        {
            if (ZNet.instance == null || ZoneSystem.instance == null || WorldGenerator.instance == null)
                return false;
            World world = WorldGenerator.instance.m_world;
            if (world != checkedWorld) // checked once per world, not per zone
            {
                checkedWorld = world;
                worldAllowed = world != null && !world.m_menu && !world.m_startingGlobalKeys.Contains(PlanetWorldKey);
                if (world != null && !world.m_menu && !worldAllowed)
                    Plugin.Log("PlanetPrototype world: Dry Pits stays inactive here.");
            }
            return worldAllowed;
        }

        /// <summary>
        /// Disposes every view so that terrain water returns to vanilla, then empties every map,
        /// the grid and the dungeon index. Clearing checkedWorld makes the next WorldAllowed call
        /// decide again.
        /// </summary>
        internal static void ResetSession()
        {
            foreach (Binding binding in bindings.Values)
                binding.View.Dispose();
            bindings.Clear();
            zoneOf.Clear();
            baseHeights.Clear();
            records.Clear();
            recordViews.Clear();
            duplicates.Clear();
            Grid.Clear();
            DungeonVolumes.Clear();
            DungeonVolumes.Active = false;
            QueryActive = false;
            checkedWorld = null;
            announced = false;
            nextFlush = 0;
        }

        // Re-decides for every tracked zone whether a dungeon volume reaches sea level there.
        internal static void DungeonsChanged()
        {
            List<FloodPage> snapshot = new List<FloodPage>(Grid.Pages); // a copy, in case SetDungeon changes the pages
            foreach (FloodPage page in snapshot)
                Grid.SetDungeon(page.Zx, page.Zz, DungeonVolumes.WaterZones.Contains(FloodGrid.Key(page.Zx, page.Zz)));
        }

        /// <summary>
        /// Keeps the given array for hm, replacing any earlier one; null arguments are ignored.
        /// HeightsChanged reads it as the zone's original ground.
        /// </summary>
        internal static void CaptureBase(Heightmap hm, float[] heights)
        {
            if (hm != null && heights != null)
                baseHeights[hm] = heights;
        }

        // Called after every vanilla terrain compile.
        internal static void HeightsChanged(Heightmap hm)
        {
            if (hm.IsDistantLod || hm.m_width != Size - 1 || Mathf.Abs(hm.m_scale - 1f) > 0.001f)
                return; // distant mesh, or not a 64 metre 1 metre/sample vanilla heightmap
            if (!WorldAllowed())
                return;

            // The live height list after the compile; a size other than 65×65 means it is not a
            // heightmap this code handles.
            List<float> heights = heightsOf(hm);
            if (heights == null || heights.Count != Size * Size)
                return;

            Vector3 pos = hm.transform.position;
            // Zone index from the heightmap position; for example x = 128 gives zone 2, while x =
            // 130 also rounds to 2 but is 2 metres off centre and is rejected below.
            int zx = Mathf.RoundToInt(pos.x / Spacing);
            int zz = Mathf.RoundToInt(pos.z / Spacing);
            // Only heightmaps placed exactly on a zone centre are tracked.
            if (Mathf.Abs(pos.x - zx * Spacing) > 0.01f ||
                Mathf.Abs(pos.z - zz * Spacing) > 0.01f)
                return;

            long key = FloodGrid.Key(zx, zz);
            float now = Time.time;
            Binding binding;
            // A binding is rebuilt when the zone is new or when a different heightmap now covers
            // it.
            if (!bindings.TryGetValue(key, out binding) || binding.Heightmap != hm)
            {
                // A new heightmap for this zone: replace the old binding, if any.
                WaterSurfaceView stale = WaterSurfaceView.Find(hm);
                // With no view for this heightmap the zone stays untracked for now; a later
                // compile tries again.
                if (stale == null)
                    return;
                if (binding != null)
                    Release(key, binding);
                bindings[key] = binding = new Binding(zx, zz, hm, stale, now);
                zoneOf[hm] = key;
                // Join the zone's record if it already exists.
                WaterRecord existing;
                if (records.TryGetValue(key, out existing))
                    binding.Record = existing;
            }

            // Converts heightmap-local heights to sea-relative ones; for example a heightmap at y
            // 0 with sea level 30 gives shift −30, so a sample of 28 becomes −2, below the sea.
            float shift = pos.y - ZoneSystem.instance.m_waterLevel;
            float[] baseline;
            baseHeights.TryGetValue(hm, out baseline);
            bool haveBase = baseline != null && baseline.Length == Size * Size;
            for (int i = 0; i < Size * Size; i++)
            {
                groundBuffer[i] = heights[i] + shift;
                // Without a captured baseline, the current heights also serve as the original
                // ground; haveBase is passed on to the grid so it can tell these cases apart.
                originalBuffer[i] = (haveBase ? baseline[i] : heights[i]) + shift;
            }

            // Taken before UpdateGround, so it says whether the zone had a page before this
            // compile.
            bool brandNew = Grid.Page(zx, zz) == null;
            if (binding.Record == null)
                binding.NextTerrainLookup = 0; // the record has not been identified yet
            Grid.UpdateGround(zx, zz, groundBuffer, originalBuffer,
                IsAuthority(binding, now), haveBase);
            // The dungeon flag is set again on each compile, from the current WaterZones set.
            Grid.SetDungeon(zx, zz, DungeonVolumes.WaterZones.Contains(key));
            if (brandNew && binding.Record != null)
                binding.StateLoaded = true; // joined a record; do not overwrite its state
        }

        internal static void HeightmapDestroyed(Heightmap hm)
        {
            // Removed for any heightmap, tracked or not, so baselines do not outlive their meshes.
            baseHeights.Remove(hm);
            long key;
            if (!zoneOf.TryGetValue(hm, out key))
                return; // not one of ours
            Binding binding;
            if (bindings.TryGetValue(key, out binding) && binding.Heightmap == hm)
            {
                // Flushed before Release so the final state is written while the zone's page still
                // exists.
                Flush(binding);
                Release(key, binding);
            }
            zoneOf.Remove(hm);
        }

        /// <summary>
        /// Returns the zone's water to vanilla and forgets the binding and its grid page. The
        /// record stays in records, so a later binding for the zone can join it again.
        /// </summary>
        private static void Release(long key, Binding binding)
        {
            binding.View.Dispose(); // back to vanilla
            bindings.Remove(key);
            zoneOf.Remove(binding.Heightmap);
            Grid.Remove(binding.Zx, binding.Zz);
        }

        // Only the owner of a zone simulates it.
        private static bool IsAuthority(Binding b, float now)
        {
            // With a record present, ownership of the record decides; otherwise the cached terrain
            // view decides, and it is refreshed at most once per LookupPeriod. The compiler is
            // searched at the zone centre at height 0, and without one this client is not the
            // authority.
            WaterRecord record = b.Record;
            // Once the record is valid, its ownership decides; until then the terrain compiler's does.
            if (record != null && record.Valid)
                return record.View.IsOwner();
            if (now >= b.NextTerrainLookup)
            {
                b.NextTerrainLookup = now + LookupPeriod;
                TerrainComp comp = TerrainComp.FindTerrainCompiler(new Vector3(b.Zx * Spacing, 0, b.Zz * Spacing));
                b.Terrain = comp != null ? comp.GetComponent<ZNetView>() : null;
            }
            return b.Terrain != null && b.Terrain.IsValid() && b.Terrain.IsOwner();
        }

        internal static void Tick()
        {
            // Checked every tick, so toggling the config or changing worlds takes effect on the
            // next frame.
            DungeonVolumes.Active = Plugin.Enabled.Value && WorldAllowed();
            if (!DungeonVolumes.Active)
            {
                if (!suspended)
                {
                    suspended = true;
                    QueryActive = false;
                    // Restore runs only on the transition, not on every disabled frame.
                    foreach (Binding b in bindings.Values) b.View.Restore();
                }
                return;
            }
            if (suspended)
            {
                suspended = false;
                // Forces each zone's mesh to be redrawn on the first active frame after a
                // suspension.
                foreach (Binding b in bindings.Values) b.ShownRevision = -1;
            }
            float now = Time.time;
            // Duplicates are destroyed before authority is computed for this frame.
            RemoveDuplicates();
            foreach (Binding binding in bindings.Values)
            {
                FloodPage page = Grid.Page(binding.Zx, binding.Zz);
                if (page != null)
                    Grid.SetAuthority(page, IsAuthority(binding, now));
            }
            // The fill speed scales the simulated time step.
            float speed = Plugin.FillSpeed.Value;
            // A speed outside (0, 10] freezes the water. The frame time is capped at 0.1 s, so a
            // 0.5 s hitch at speed 2 steps 0.2 s of simulation.
            if (speed > 0f && speed <= 10f)
                Grid.Step(Mathf.Min(Time.deltaTime, 0.1f) * speed);

            bool any = false;
            foreach (Binding binding in bindings.Values)
            {
                FloodPage page = Grid.Page(binding.Zx, binding.Zz);
                if (page == null)
                    continue;
                any |= page.Custom;
                // A mesh is redrawn only when the page revision moved and the zone's VisualPeriod
                // has passed; a change that arrives sooner is picked up on a later frame.
                if (page.Revision != binding.ShownRevision && now >= binding.NextVisual)
                {
                    binding.ShownRevision = page.Revision;
                    binding.NextVisual = now + VisualPeriod;
                    if (page.Custom)
                        binding.View.Show(page, now);
                    else
                        binding.View.Restore(); // the pit is vanilla water again
                    // One line per change, not per frame; the first custom zone of the session goes to the log.
                    if (page.Custom != binding.WasCustom)
                    {
                        binding.WasCustom = page.Custom;
                        string what = "zone " + binding.Zx + "," + binding.Zz +
                            (page.Custom
                                ? " uses local water (" + binding.View.TriangleCount + " water triangles)"
                                : " is back to vanilla water");
                        if (page.Custom && !announced)
                        {
                            announced = true;
                            Plugin.Log("First dry pit this session: " + what);
                        }
                        else
                            Plugin.Trace(what);
                    }
                }
                // Runs every frame, whether or not the mesh was rebuilt.
                binding.View.Update(now);
                CreateRecordIfNeeded(binding, page, now);
            }
            // True only if some tracked page is custom in this frame.
            QueryActive = any;

            if (now >= nextFlush)
            {
                nextFlush = now + FlushPeriod;
                FlushAll();
            }
        }

        /// <summary>
        /// A failed attempt waits RecordRetry seconds. For example, a zone bound at t = 10 is first
        /// eligible at t = 15, and if its zone is not loaded yet it is tried again at t = 17.
        /// </summary>
        private static void CreateRecordIfNeeded(Binding b, FloodPage page, float now)
        {
            // Only the authority creates a record, after a grace period and only for a changed zone.
            if (b.Record != null || !page.Authority || !page.PersistDirty ||
                now < b.NextRecordCheck || now - b.LoadedAt < RecordGrace)
                return;
            // Set before the checks below, so every early return below waits out the retry period.
            b.NextRecordCheck = now + RecordRetry;

            if (ZoneState.Capture(page).Trivial)
            {
                // A trivial state clears the dirty flag, so no further attempts are made until the
                // page is dirtied again.
                page.PersistDirty = false;
                return; // nothing to store
            }

            Vector2s zone = new Vector2s(b.Zx, b.Zz);
            if (ZNetScene.instance == null || ZDOMan.instance == null || !ZoneSystem.instance.IsZoneLoaded(zone))
                return; // try again later

            // A record may already exist in the zone without a view yet.
            sectorObjects.Clear();
            // Searches the zone's sector for a water record object that has not registered here
            // yet.
            ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(0, 0, false), sectorObjects, null);
            foreach (ZDO zdo in sectorObjects)
                if (zdo.GetPrefab() == WaterRecord.PrefabHash)
                    return; // the view will find it

            GameObject template = ZNetScene.instance.GetPrefab(WaterRecord.PrefabHash);
            if (template == null)
                return; // the prefab did not register
            // Spawned at the zone centre on the sea surface; the binding picks it up only when
            // RegisterRecord is called for it.
            UnityEngine.Object.Instantiate(template,
                new Vector3(b.Zx * Spacing, ZoneSystem.instance.m_waterLevel, b.Zz * Spacing), Quaternion.identity);
            Plugin.Trace("zone " + b.Zx + "," + b.Zz + ": water record created");
        }

        /// <summary>
        /// When a valid, different record already holds the zone, the two are compared by Uid.
        /// newWins is true when the existing record's Uid is smaller or equal, and in that case the
        /// incoming record is the loser. A loser owned by this client is queued for destruction. An
        /// incoming loser is rejected without being registered, while a losing existing record is
        /// unregistered and replaced.
        /// </summary>
        internal static void RegisterRecord(WaterRecord record)
        {
            long key = FloodGrid.Key(record.Zx, record.Zz);
            WaterRecord existing;
            if (records.TryGetValue(key, out existing) && existing != record && existing != null && existing.Valid)
            {
                // Two records for one zone: the one with the smaller id wins, and the loser is
                // destroyed by its owner.
                bool newWins = existing.Uid.CompareTo(record.Uid) <= 0;
                WaterRecord loser = newWins ? record : existing;
                if (loser.Owned)
                    duplicates.Add(loser);
                if (newWins)
                {
                    record.Rejected = true;
                    return;
                }
                UnregisterRecord(existing);
                existing.Rejected = true;
            }
            records[key] = record;
            recordViews[record.View] = record;
            record.Registered = true;
            Binding binding;
            if (bindings.TryGetValue(key, out binding))
            {
                binding.Record = record;
                // The record now decides authority, so the terrain lookup is reset.
                binding.NextTerrainLookup = 0;
            }
            // Applies the record's stored state right away.
            RecordChanged(record);
        }

        /// <summary>
        /// Repeated calls are ignored through the Registered flag. Only map entries still pointing
        /// to this record are removed, so a replacement already registered under the same key is
        /// kept.
        /// </summary>
        internal static void UnregisterRecord(WaterRecord record)
        {
            if (!record.Registered)
                return;
            record.Registered = false;
            long key = FloodGrid.Key(record.Zx, record.Zz);
            WaterRecord existing;
            if (records.TryGetValue(key, out existing) && existing == record)
                records.Remove(key);
            if (record.View != null)
                recordViews.Remove(record.View);
            Binding binding;
            if (bindings.TryGetValue(key, out binding) && binding.Record == record)
                binding.Record = null; // back to deciding authority on its own
        }

        internal static void RecordChanged(WaterRecord record)
        {
            if (!record.Registered)
                return;
            // Null or empty data means nothing is stored yet and is ignored.
            byte[] compressed = record.Read();
            if (compressed == null || compressed.Length == 0)
                return;
            ZoneState state = null;
            // Any decompression or parse failure leaves state null and is reported below as a
            // damaged record.
            try { state = ZoneState.Deserialize(Utils.Decompress(compressed)); }
            catch (Exception) { }
            if (state == null)
            {
                Plugin.Log("zone " + record.Zx + "," + record.Zz + ": ignored a damaged water record");
                return;
            }
            Binding binding;
            bindings.TryGetValue(FloodGrid.Key(record.Zx, record.Zz), out binding);
            FloodPage page = Grid.Page(record.Zx, record.Zz);
            // An authority that already has its own state ignores incoming copies, which can
            // include its own writes coming back.
            if (binding != null && page != null && page.Authority && binding.StateLoaded)
                return; // the authority keeps its own state
            Grid.ApplyRecord(record.Zx, record.Zz, state);
            // StateLoaded is set only when both binding and page exist, so a record applied before
            // the ground loaded is not treated as owned state.
            if (binding != null && page != null)
                binding.StateLoaded = true;
        }

        private static void RemoveDuplicates()
        {
            if (duplicates.Count == 0 || ZNetScene.instance == null)
                return;
            // Records no longer owned are skipped; the list is cleared either way.
            foreach (WaterRecord record in duplicates)
                if (record != null && record.Owned)
                    ZNetScene.instance.Destroy(record.gameObject);
            duplicates.Clear();
        }

        private static void Flush(Binding b)
        {
            FloodPage page = Grid.Page(b.Zx, b.Zz);
            // Writes only from the authority, for a loaded and dirty page, into a record this
            // client owns.
            if (page == null || !page.Loaded || !page.Authority || !page.PersistDirty || b.Record == null || !b.Record.Owned)
                return;
            b.Record.Write(Utils.Compress(ZoneState.Capture(page).Serialize()));
            page.PersistDirty = false;
            // Marks the state as this client's, so that RecordChanged will not overwrite it with
            // its own echo.
            b.StateLoaded = true;
        }

        internal static void FlushAll()
        {
            foreach (Binding b in bindings.Values)
                Flush(b);
        }

        /// <summary>
        /// Flushes the zone's state before its record loses the view, then unregisters the record
        /// so the binding falls back to terrain authority.
        /// </summary>
        internal static void BeforeViewReset(ZNetView view)
        {
            WaterRecord record;
            if (recordViews.Count == 0 || !recordViews.TryGetValue(view, out record))
                return;
            Binding binding;
            if (bindings.TryGetValue(FloodGrid.Key(record.Zx, record.Zz), out binding) && binding.Record == record)
                Flush(binding);
            UnregisterRecord(record);
        }

        internal static void RegisterCommand()
        {
            // Each output line goes to the console when one is attached, and always to the log.
            new Terminal.ConsoleCommand(
                "drypits", "Dry Pits: water state at the player (also written to the BepInEx log)",
                delegate (Terminal.ConsoleEventArgs args)
                {
                    foreach (string line in Describe())
                    {
                        if (args.Context != null)
                            args.Context.AddString(line);
                        Plugin.Log(line);
                    }
                });
        }

        /// <summary>
        /// Builds the status lines: session totals first, then dungeon totals, then details for the
        /// player's zone and nearest sample. It returns early when there is no player or the zone
        /// is untracked.
        /// </summary>
        private static List<string> Describe()
        {
            List<string> lines = new List<string>();
            int custom = 0;
            foreach (Binding value in bindings.Values)
            {
                FloodPage zonePage = Grid.Page(value.Zx, value.Zz);
                if (zonePage != null && zonePage.Custom)
                    custom++;
            }
            lines.Add("Dry Pits 0.3.0: enabled=" + Plugin.Enabled.Value +
                ", world ok=" + WorldAllowed() + ", zones=" + bindings.Count +
                ", zones with local water=" + custom + ", records=" + records.Count +
                ", fill speed=" + Plugin.FillSpeed.Value + ", simulated samples=" + Grid.SimulatedSamples +
                (Grid.Sleeping ? " (still)" : " (flowing)"));
            lines.Add("dungeons in the world (not in the sky): room volumes=" + DungeonVolumes.Count +
                ", zones where they reach sea level=" + DungeonVolumes.WaterZones.Count);
            Player player = Player.m_localPlayer;
            if (player == null || ZoneSystem.instance == null)
            {
                lines.Add("no local player");
                return lines;
            }
            Vector3 pos = player.transform.position;
            if (DungeonVolumes.Contains(pos, 0.3f))
                lines.Add("player is inside a dungeon room: always dry here");
            Vector2s zone = ZoneSystem.GetZone(pos);
            FloodPage page = Grid.Page(zone.x, zone.y);
            if (page == null)
            {
                lines.Add("zone " + zone.x + "," + zone.y + ": not tracked");
                return lines;
            }
            int sea = 0, dry = 0, wet = 0, reclaimed = 0;
            float water = 0;
            // Sea counts only source samples below 0. A node counts as flooded above 5 mm of
            // depth. Volume sums depth over home samples only, one square metre each, so the
            // shared edge is not counted twice.
            for (int i = 0; i < FloodPage.Count; i++)
            {
                if (page.Reclaimed[i])
                    reclaimed++;
                if (page.IsSource(i))
                {
                    if (page.Ground[i] < 0)
                        sea++;
                }
                else if (page.IsNode(i))
                {
                    if (page.Depth[i] > 0.005f) wet++; else dry++;
                    if (FloodPage.IsHome(i))
                        water += page.Depth[i];
                }
            }
            Binding binding;
            bindings.TryGetValue(FloodGrid.Key(zone.x, zone.y), out binding);
            lines.Add("zone " + zone.x + "," + zone.y + ": local water=" + page.Custom +
                ", simulated here=" + page.Authority + ", record=" + (binding != null && binding.Record != null
                    ? (binding.Record.Owned ? "mine" : "remote") : "none") +
                ", mesh shown=" + (binding != null && binding.View.Shown) +
                ", water triangles=" + (binding != null ? binding.View.TriangleCount : 0));
            lines.Add("samples: sea=" + sea + " dry pit=" + dry + " flooded pit=" + wet +
                " reclaimed=" + reclaimed + ", water in pits=" + water.ToString("F1") + " m3");
            float seaLevel = ZoneSystem.instance.m_waterLevel;
            // Nearest sample, clamped to the grid.
            int sx = Mathf.Clamp(Mathf.RoundToInt(pos.x - page.OriginX), 0, Size - 1);
            int sz = Mathf.Clamp(Mathf.RoundToInt(pos.z - page.OriginZ), 0, Size - 1);
            int idx = sz * Size + sx;
            lines.Add("nearest sample " + (page.OriginX + sx) + "," + (page.OriginZ + sz) + ": " + Kind(page, idx) +
                ", ground " + (seaLevel + page.Ground[idx]).ToString("F2") +
                ", original " + (seaLevel + page.Original[idx]).ToString("F2") +
                (page.IsNode(idx) ? ", water depth " + page.Depth[idx].ToString("F2") : ""));
            bool isWater;
            float level2;
            // A false result means the grid does not override this point, shown as vanilla.
            string vanilla = Grid.Query(pos.x, pos.z, out isWater, out level2)
                ? (isWater ? "water at " + (seaLevel + level2).ToString("F2") : "dry")
                : "vanilla";
            lines.Add("player y " + pos.y.ToString("F2") + ": local water=" + vanilla +
                ", liquid level seen by the game=" + global::Floating.GetLiquidLevel(pos, 1f, LiquidType.All).ToString("F2"));
            return lines;
        }

        /// <summary>
        /// Uses the same precedence as Describe: source first, then node, and anything else is
        /// land.
        /// </summary>
        private static string Kind(FloodPage p, int i)
        {
            if (p.IsSource(i))
                return p.Ground[i] < 0 ? "sea" : "raised sea floor";
            if (p.IsNode(i))
                return p.Depth[i] > 0.005f ? "flooded pit" : "dry pit";
            return p.Reclaimed[i] ? "reclaimed land" : "land";
        }

        /// <summary>
        /// Links one zone's heightmap, water view and record, and holds the per-zone timers used by
        /// Tick.
        /// </summary>
        private sealed class Binding
        {
            internal readonly int Zx;
            internal readonly int Zz;
            internal readonly Heightmap Heightmap;
            internal readonly WaterSurfaceView View;
            internal readonly float LoadedAt;
            internal WaterRecord Record;
            internal ZNetView Terrain;
            internal float NextVisual;
            internal float NextTerrainLookup;
            internal float NextRecordCheck;
            internal bool WasCustom;
            internal bool StateLoaded;
            /// <summary>
            /// Starts at −1 so that the first Tick redraws the zone.
            /// </summary>
            internal int ShownRevision = -1;

            internal Binding(int zx, int zz, Heightmap heightmap, WaterSurfaceView view, float now)
            {
                Zx = zx;
                Zz = zz;
                Heightmap = heightmap;
                View = view;
                LoadedAt = now;
            }
        }
    }

    /// <summary>
    /// Records room boxes of dungeons and location interiors, files them by zone, and tells
    /// DryPitsSystem which zones have a room spanning sea level.
    /// </summary>
    internal static class DungeonVolumes
    {
        /// <summary>
        /// Interiors placed above this height are skipped.
        /// </summary>
        private const float SkyInteriors = 3000;
        /// <summary>
        /// Metres above and below sea level within which a room marks its zones as water zones.
        /// </summary>
        private const float WaterBand = 2;

        private struct Volume
        {
            internal Vector3 Center;
            internal Vector3 Half;
            internal Vector3 Right; // unit, horizontal
            internal Vector3 Forward; // unit, horizontal

            /// <summary>
            /// Box test that is rotated about the vertical axis only. For example, with Half (4, 3,
            /// 4) at the origin and Right (1, 0, 0), the point (4.2, 0, 0) passes with a margin of
            /// 0.3.
            /// </summary>
            internal bool Contains(Vector3 p, float margin)
            {
                Vector3 d = p - Center;
                return Mathf.Abs(d.y) <= Half.y + margin &&
                    Mathf.Abs(d.x * Right.x + d.z * Right.z) <= Half.x + margin &&
                    Mathf.Abs(d.x * Forward.x + d.z * Forward.z) <= Half.z + margin;
            }

            /// <summary>
            /// For example, with Forward (1, 0, 0), Right is (0, 0, −1); Half (4, y, 2) then gives
            /// ex = 2 and ez = 4, so the 4-metre side now runs along z.
            /// </summary>
            internal void Extent(out float minX, out float maxX, out float minZ, out float maxZ)
            {
                // Axis-aligned bounds of a rotated box: each side projects by its half over it.
                float ex = Mathf.Abs(Right.x) * Half.x + Mathf.Abs(Forward.x) * Half.z;
                float ez = Mathf.Abs(Right.z) * Half.x + Mathf.Abs(Forward.z) * Half.z;
                minX = Center.x - ex; maxX = Center.x + ex;
                minZ = Center.z - ez; maxZ = Center.z + ez;
            }
        }

        /// <summary>
        /// The volume list of each source object; re-registering an object replaces its whole list.
        /// </summary>
        private static readonly Dictionary<GameObject, List<Volume>> owners =
            new Dictionary<GameObject, List<Volume>>();
        private static readonly List<Volume> all = new List<Volume>();
        /// <summary>
        /// Zone key to indices into all; rebuilt from scratch on every change.
        /// </summary>
        private static readonly Dictionary<long, List<int>> buckets = new Dictionary<long, List<int>>();
        internal static readonly HashSet<long> WaterZones = new HashSet<long>();
        internal static bool Active;
        internal static int Count { get { return all.Count; } }

        internal static void Clear()
        {
            owners.Clear();
            all.Clear();
            buckets.Clear();
            WaterZones.Clear();
        }

        /// <summary>
        /// Zones are centred on multiples of 64; for example 31.9 gives 0, 32 gives 1 and −32 gives
        /// 0.
        /// </summary>
        private static int Zone(float v) { return Mathf.FloorToInt((v + 32f) / 64f); }

        internal static bool Contains(Vector3 p, float margin)
        {
            // Only the point's own zone bucket is searched, since Rebuild files each box under
            // every zone it reaches.
            if (all.Count == 0)
                return false;
            List<int> ids;
            if (!buckets.TryGetValue(FloodGrid.Key(Zone(p.x), Zone(p.z)), out ids))
                return false;
            foreach (int id in ids)
                if (all[id].Contains(p, margin))
                    return true;
            return false;
        }

        internal static void FromGenerator(DungeonGenerator generator)
        {
            // Position of the generator itself, not of its rooms.
            if (generator.transform.position.y > SkyInteriors)
                return; // interiors in the sky
            List<Volume> list = new List<Volume>();
            foreach (Room room in generator.GetComponentsInChildren<Room>(true))
            {
                // Rooms with zero width or depth add no box.
                if (room.m_size.x == 0 || room.m_size.z == 0)
                    continue;
                list.Add(Box(room.transform.position,
                    new Vector3(room.m_size.x, room.m_size.y, room.m_size.z) * 0.5f,
                    room.transform.forward));
            }
            Register(generator.gameObject, list);
        }

        // Location interiors without a generator: the rooms are the interior's own children.
        internal static void FromLocation(Location location)
        {
            // Falls back to a child named Interior when no interior transform is set.
            if (!location.m_hasInterior)
                return;
            Transform interior = location.m_interiorTransform != null
                ? location.m_interiorTransform : location.transform.Find("Interior");
            if (interior == null || interior.position.y > SkyInteriors)
                return; // interiors in the sky
            if (interior.GetComponentInChildren<DungeonGenerator>(true) != null)
                return; // handled by FromGenerator
            List<Volume> list = new List<Volume>();
            // One box per interior part, around all of its enabled meshes.
            Matrix4x4 toLocal = interior.worldToLocalMatrix;
            foreach (Transform part in interior)
            {
                // Inactive parts and parts carrying a Teleport are skipped.
                if (!part.gameObject.activeInHierarchy || part.GetComponent<Teleport>() != null)
                    continue;
                bool any = false;
                Vector3 lo = Vector3.positiveInfinity, hi = Vector3.negativeInfinity;
                foreach (MeshFilter filter in part.GetComponentsInChildren<MeshFilter>())
                {
                    Mesh mesh = filter.sharedMesh;
                    MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                    if (mesh == null || renderer == null || !renderer.enabled)
                        continue;
                    Matrix4x4 m = toLocal * filter.transform.localToWorldMatrix;
                    Bounds b = mesh.bounds;
                    // The three low bits of c choose the sign on x, y and z, which visits all
                    // eight corners of the mesh bounds.
                    for (int c = 0; c < 8; c++)
                    {
                        Vector3 corner = m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, new Vector3(
                            (c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1)));
                        lo = Vector3.Min(lo, corner);
                        hi = Vector3.Max(hi, corner);
                    }
                    any = true;
                }
                if (!any)
                    continue;
                Vector3 c2 = (lo + hi) * 0.5f, e2 = (hi - lo) * 0.5f; // interior-local box
                list.Add(Box(interior.TransformPoint(c2), e2, interior.forward));
            }
            Register(location.gameObject, list);
        }

        private static Volume Box(Vector3 center, Vector3 half, Vector3 forward)
        {
            // Flattened to the horizontal. A vertical or zero facing falls back to world forward,
            // and Right is forward turned 90°, so (0, 0, 1) gives (1, 0, 0).
            forward.y = 0;
            forward = forward.sqrMagnitude < 0.000001f ? Vector3.forward : forward.normalized;
            return new Volume { Center = center, Half = half, Forward = forward,
                Right = new Vector3(forward.z, 0, -forward.x) };
        }

        private static void Register(GameObject owner, List<Volume> list)
        {
            // An empty list removes any earlier volumes of this owner.
            if (list.Count == 0)
            {
                Remove(owner);
                return;
            }
            owners[owner] = list;
            Rebuild();
        }

        internal static void Remove(GameObject owner)
        {
            if (owners.Remove(owner))
                Rebuild();
        }

        /// <summary>
        /// Rebuilds all indices from every owner, then has DryPitsSystem re-flag its tracked zones.
        /// Sea level defaults to 30 when no zone system exists.
        /// </summary>
        private static void Rebuild()
        {
            all.Clear();
            buckets.Clear();
            WaterZones.Clear();
            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30;
            foreach (List<Volume> list in owners.Values)
            foreach (Volume volume in list)
            {
                Volume v = volume;
                int id = all.Count;
                all.Add(v);
                float minX, maxX, minZ, maxZ;
                v.Extent(out minX, out maxX, out minZ, out maxZ);
                // True when the box's vertical span overlaps sea level ± WaterBand; for example,
                // with sea level 30, a room at centre 25 with half-height 4 spans 21 to 29, which
                // reaches 28, so it qualifies.
                bool nearWater = v.Center.y - v.Half.y < sea + WaterBand && v.Center.y + v.Half.y > sea - WaterBand;
                // A 0.5-metre pad files a box that ends near a zone border under both zones.
                for (int zx = Zone(minX - 0.5f), ex = Zone(maxX + 0.5f); zx <= ex; zx++)
                for (int zz = Zone(minZ - 0.5f), ez = Zone(maxZ + 0.5f); zz <= ez; zz++)
                {
                    long key = FloodGrid.Key(zx, zz);
                    List<int> ids;
                    if (!buckets.TryGetValue(key, out ids))
                        buckets.Add(key, ids = new List<int>());
                    ids.Add(id);
                    if (nearWater)
                        WaterZones.Add(key);
                }
            }
            DryPitsSystem.DungeonsChanged();
        }
    }

    // One zone's local water field. Heights are relative to the planet's sea level throughout.
    internal sealed class FloodPage
    {
        internal const int Size = 65;
        internal const int Count = Size * Size;
        internal const int Stride = Size; // samples in a row
        /// <summary>
        /// For example, zone 2 starts at x 96, and its sample 64 lies at x 160, which is sample 0
        /// of zone 3.
        /// </summary>
        internal const int Span = Size - 1; // samples (metres) a zone covers; the last one is the next zone's

        internal readonly int Zx;
        internal readonly int Zz;
        /// <summary>
        /// Set to zx·64 − 32, so zone 0 runs from −32 to 32.
        /// </summary>
        internal readonly int OriginX; // world metres of sample (0, 0)
        internal readonly int OriginZ;

        internal bool HasGround;
        // Only the owner simulates.
        internal bool Authority;
        internal bool Custom;
        internal bool PersistDirty;
        // A dungeon volume reaches sea level in this zone.
        internal bool Dungeon;

        internal bool Loaded;
        internal ZoneState Pending; // a received record that arrived before the ground did
        /// <summary>
        /// Compared with Binding.ShownRevision in Tick to decide whether a mesh needs redrawing.
        /// </summary>
        internal int Revision;

        internal readonly float[] Original = new float[Count]; // the planet sea floor, for restoring
        internal readonly float[] Ground = new float[Count];
        internal readonly float[] Depth = new float[Count]; // only nodes carry meaningful water here

        // Four flows per sample, one per border.
        internal readonly float[] Flow = new float[Count * 4];

        /// <summary>
        /// A reclaimed sample is counted neither as a source nor as untouched sea floor.
        /// </summary>
        internal readonly bool[] Reclaimed = new bool[Count];

        internal FloodPage(int zx, int zz)
        {
            Zx = zx;
            Zz = zz;
            OriginX = zx * 64 - 32;
            OriginZ = zz * 64 - 32;
        }

        // Untouched planet sea floor: not reclaimed and originally at or below sea level.
        internal bool IsSource(int i)
        {
            // For example, original −3 that is not reclaimed is a source, whatever the ground is
            // now.
            return !Reclaimed[i] && Original[i] <= 0;
        }

        // Modified ground below the sea — pits, also the custom bed of a small pond surrounded by land.
        internal bool IsNode(int i)
        {
            // For example, original +1 with ground −2 is a node, and a reclaimed sample dug below
            // 0 is also a node.
            return (Reclaimed[i] || Original[i] > 0) && Ground[i] < 0;
        }

        // The part of the grid that belongs to this zone (the last row/column is shared with the neighbour zone).
        internal static bool IsHome(int i)
        {
            // For example, index 64 (last column) and index 4160 (first sample of the last row)
            // are excluded.
            return i % Size < Size - 1 && i / Size < Size - 1;
        }
    }

    /// <summary>
    /// Sea-relative heights are used throughout, with gravity in metres per second squared.
    /// </summary>
    internal static class FloodMath
    {
        internal const float Gravity = 9.81f;
        /// <summary>
        /// A flow moving less than this much water within a step is snapped to zero.
        /// </summary>
        internal const float Still = 0.000002f;
        internal const float Overshoot = 0.05f;

        // One damped momentum update: flow = flow*(1 - damping*dt) + dt*g*head*(from - crest),
        // capped at the pipe's share of the head.
        internal static float Pipe(float flow, float dt, float from, float to, float crest)
        {
            // For example, with flow 0, dt 0.02, from 1, to 0.5 and crest 0: dy = 1, head = 0.5,
            // and flow = 0.02 · 9.81 · 0.5 · 1 ≈ 0.098. The share cap is 0.5 · 0.5 / 0.02 = 12.5,
            // so it does not bind.
            float dy = from - crest;
            float head = from - to;
            // No flow uphill or over a crest higher than the source; a 0 result also drops the
            // stored momentum.
            if (dy <= 0 || head <= 0)
                return 0;
            flow = flow * Math.Max(0, 1 - Damping * dt) + dt * Gravity * head * dy;
            // The cap scales with 1/dt, so within one step a pipe moves at most Share times the
            // head.
            float share = head * Share / dt; // a pipe never borrows more than its share of the head
            if (flow > share)
                flow = share;
            return flow * dt < Still ? 0 : flow;
        }

        internal static float MaxDt = 0.02f;
        /// <summary>
        /// Read by Pipe on every call, so changing these values affects the next step.
        /// </summary>
        internal static float Damping = 0.5f;
        internal static float Share = 0.5f;
    }
}
