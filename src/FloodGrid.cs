/*
 * Keeps a per-zone grid of water depths for terrain below height zero, simulates flow between
 * neighbouring samples, and answers water-surface queries. ZoneState is the compact stored form of
 * one zone: levels in thousandths plus reclaimed flags, kept when a zone is removed or a record
 * arrives and restored when the zone loads again. FloodGrid stores FloodPage objects by packed
 * zone key. UpdateGround creates or refreshes a page, restores its saved state, then reclaims and
 * clamps it. Step rebuilds a flat node list from authoritative pages and runs sub-steps until the
 * water stops moving. Samples on a zone's low edges are held by up to four pages, and Publish and
 * SetDepth write through Copies so those copies stay equal.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DryPits
{
	/// <summary>
	/// Snapshot of one zone's water and reclaimed flags; FloodGrid.Remember drops snapshots that
	/// are Trivial.
	/// </summary>
	internal sealed class ZoneState
	{
		const int Version = 1;

		/// <summary>
		/// Capture clamps real levels to -32767, so they cannot collide with this marker.
		/// </summary>
		internal const short Dry = short.MinValue; // no water level stored
		/// <summary>
		/// Water surface height in thousandths, one per sample, kept at or below zero by Capture
		/// and Deserialize.
		/// </summary>
		internal readonly short[] Levels = new short[FloodPage.Stride * FloodPage.Stride];
		internal readonly bool[] Reclaimed = new bool[FloodPage.Stride * FloodPage.Stride];

		/// <summary>
		/// True when no sample holds a level or is reclaimed, so the snapshot carries nothing worth
		/// storing.
		/// </summary>
		internal bool Trivial
		{
			get
			{
				for (int i = 0; i < Levels.Length; i++)
					if (Levels[i] != Dry || Reclaimed[i])
						return false;
				return true;
			}
		}

		internal static ZoneState Capture(FloodPage p)
		{
			ZoneState s = new ZoneState();
			for (int i = 0; i < s.Levels.Length; i++)
			{
				s.Reclaimed[i] = p.Reclaimed[i];
				// Only node samples with more than 0.0005 of water store a level. Example: ground
				// -2.5 with depth 1.2 gives surface -1.3, stored as -1300; a surface above zero is
				// cut to 0.
				s.Levels[i] = p.IsNode(i) && p.Depth[i] > 0.0005f
					? (short)Math.Max(-32767, Math.Min(0, (int)Math.Round((p.Ground[i] + p.Depth[i]) * 1000)))
					: Dry;
			}

			return s;
		}

		/// <summary>
		/// Turns a stored level back into depth over the current ground, capped at the depth that
		/// fills to zero. Example: level -1300 over ground -2.5 gives min(2.5, 1.2) = 1.2; if the
		/// ground was raised to -1.0 the surface lies below it and the result is 0. Ground at or
		/// above zero holds no water.
		/// </summary>
		internal float DepthAt(int i, float ground)
		{
			if (Levels[i] == Dry || ground >= 0f)
				return 0f;

			return Math.Max(0f, Math.Min(-ground, Levels[i] / 1000f - ground));
		}

		internal byte[] Serialize()
		{
			using (MemoryStream s = new MemoryStream())
			using (BinaryWriter w = new BinaryWriter(s))
			{
				// Layout: version and stride as Int32, one Int16 per level, then reclaimed flags
				// packed eight per byte, lowest bit first; Deserialize reads the same order.
				w.Write(Version);
				w.Write((int)FloodPage.Stride);
				foreach (short l in Levels)
					w.Write(l);

				byte bits = 0;
				for (int i = 0; i < Reclaimed.Length; i++)
				{
					if (Reclaimed[i])
						bits |= (byte)(1 << (i & 7));
					// A byte is written after every eighth flag and after the last one, so a
					// partial final byte is not lost.
					if ((i & 7) == 7 || i == Reclaimed.Length - 1)
					{
						w.Write(bits);
						bits = 0;
					}
				}

				w.Flush();
				return s.ToArray();
			}
		}

		internal static ZoneState Deserialize(byte[] data)
		{
			// Eight bytes is the two Int32 header values; shorter data, another version, another
			// stride or data that ends early all yield null.
			if (data == null || data.Length < 8)
				return null;
			try
			{
				using (BinaryReader r = new BinaryReader(new MemoryStream(data)))
				{
					if (r.ReadInt32() != Version || r.ReadInt32() != FloodPage.Stride)
						return null;
					ZoneState s = new ZoneState();
					for (int i = 0; i < s.Levels.Length; i++)
						s.Levels[i] = Math.Min((short)0, r.ReadInt16());
					byte bits = 0;
					for (int i = 0; i < s.Reclaimed.Length; i++)
					{
						if ((i & 7) == 0)
							bits = r.ReadByte();
						s.Reclaimed[i] = (bits & (1 << (i & 7))) != 0;
					}

					return s;
				}
			}
			catch (EndOfStreamException)
			{
				return null;
			}
		}
	}

	/// <summary>
	/// Owns all zone pages, their saved snapshots and the flow simulation; callers feed it ground
	/// data and records and advance it with Step.
	/// </summary>
	internal sealed class FloodGrid
	{
		/// <summary>
		/// Directions -x, +x, -z, +z; each opposite pair differs only in the lowest bit, so k ^ 1
		/// is the reverse direction.
		/// </summary>
		static readonly int[] StepX = { -1, 1, 0, 0 }, StepZ = { 0, 0, -1, 1 };

		readonly Dictionary<long, FloodPage> pages = new Dictionary<long, FloodPage>();
		/// <summary>
		/// Snapshots per zone key from Remove and ApplyRecord; UpdateGround hands one to a page
		/// without ground as its Pending state.
		/// </summary>
		readonly Dictionary<long, ZoneState> saved = new Dictionary<long, ZoneState>();

		/// <summary>
		/// Cached data for one simulated sample: where its depth lives, its ground, the depth last
		/// pushed to shared copies, and per direction the linked neighbour, its kind and the crest
		/// heights water must pass over.
		/// </summary>
		sealed class Node
		{
			internal FloodPage Page;
			internal int Index;
			internal float Ground, Published;
			internal readonly FloodPage[] Next = new FloodPage[4];
			internal readonly int[] NextIndex = new int[4];
			internal readonly byte[] Kind = new byte[4]; // 0 none, 1 node, 2 source
			internal readonly float[] Crest = new float[4], BackCrest = new float[4];
		}

		readonly List<Node> nodes = new List<Node>();
		/// <summary>
		/// Pages whose Custom flag needs recomputing; operations clear it first and RefreshTouched
		/// empties it afterwards.
		/// </summary>
		readonly HashSet<FloodPage> touched = new HashSet<FloodPage>();
		/// <summary>
		/// Scratch output of Copies, overwritten by each call, so callers read it before calling
		/// Copies or SetDepth again.
		/// </summary>
		readonly FloodPage[] copyPages = new FloodPage[4];
		readonly int[] copyIndex = new int[4];
		bool nodesDirty = true;
		int nodeCount;
		/// <summary>
		/// Set when a step moves no water or there are no nodes; Step then does nothing until Wake
		/// clears it.
		/// </summary>
		bool sleeping;

		/// <summary>
		/// Cap on node updates per Step, used to limit the number of sub-steps.
		/// </summary>
		internal int MaxWork = 250000;

		internal static long Key(int zx, int zz)
		{
			// Zone x fills the high 32 bits; the uint cast stops a negative zz from sign-extending
			// over them.
			return (long)zx << 32 | (uint)zz;
		}

		internal static int ZoneOf(int sample)
		{
			int v = sample + 32;
			return v >= 0 ? v / FloodPage.Span : -((63 - v) / FloodPage.Span);
		}

		internal IEnumerable<FloodPage> Pages
		{
			get { return pages.Values; }
		}

		internal int SimulatedSamples
		{
			get { return nodeCount; }
		}

		internal bool Sleeping
		{
			get { return sleeping; }
		}

		internal FloodPage Page(int zx, int zz)
		{
			FloodPage p;
			// A page without ground counts as absent for every lookup through here.
			return pages.TryGetValue(Key(zx, zz), out p) && p.HasGround ? p : null;
		}

		internal void Clear()
		{
			pages.Clear();
			saved.Clear();
			touched.Clear();
			nodeCount = 0;
			Wake();
		}

		void Wake()
		{
			nodesDirty = true;
			sleeping = false;
		}

		internal void SetAuthority(FloodPage p, bool authority)
		{
			// A page that has not finished loading cannot be authoritative.
			authority &= p.Loaded;
			if (p.Authority == authority)
				return;
			p.Authority = authority;
			Wake();
		}

		internal bool TryHome(int x, int z, out FloodPage page, out int index)
		{
			page = Page(ZoneOf(x), ZoneOf(z));
			// Local index is row-major, Stride samples per row.
			index = page == null ? -1 : (z - page.OriginZ) * FloodPage.Stride + (x - page.OriginX);
			return page != null;
		}

		internal bool TrySample(int x, int z, out FloodPage page, out int index)
		{
			int n = Copies(x, z);

			page = n > 0 ? copyPages[0] : null;
			index = n > 0 ? copyIndex[0] : -1;

			return n > 0;
		}

		// Every loaded zone claiming a shared edge or corner sample, its home
		// first so authoritative physics follow reclamation and level steps.
		int Copies(int x, int z)
		{
			int cx = ZoneOf(x), cz = ZoneOf(z);
			int n = 0;
			// True when x is the first column of zone cx, which the page at cx - 1 also claims;
			// edgeZ does the same for rows.
			bool edgeX = x == cx * FloodPage.Span - 32;
			bool edgeZ = z == cz * FloodPage.Span - 32;
			// Mask 0 is the home page, 1 the page on the -x side, 2 on the -z side, 3 diagonal, so
			// a corner sample can yield four copies.
			for (int mask = 0; mask < 4; mask++)
			{
				int dx = mask & 1, dz = mask >> 1;
				if ((dx != 1 || edgeX) && (dz != 1 || edgeZ) && Page(cx - dx, cz - dz) is FloodPage p)
				{
					copyPages[n] = p;
					copyIndex[n++] = (z - p.OriginZ) * FloodPage.Stride + (x - p.OriginX);
				}
			}
			return n;
		}

		void SetDepth(int x, int z, float depth)
		{
			int n = Copies(x, z);
			for (int k = 0; k < n; k++)
			{
				FloodPage p = copyPages[k];
				int i = copyIndex[k];
				// Only changed copies are marked, so an unchanged write bumps no revision and no
				// persistence flag.
				if (p.Depth[i] != depth)
				{
					p.Depth[i] = depth;
					p.Revision++;
					p.PersistDirty = true;
					touched.Add(p);
				}
			}
		}

		internal FloodPage UpdateGround(int zx, int zz, float[] ground, float[] original, bool authority, bool ready = true)
		{
			long key = Key(zx, zz);
			FloodPage p;
			if (!pages.TryGetValue(key, out p))
				pages.Add(key, p = new FloodPage(zx, zz));
			// First ground for this key: any saved snapshot becomes the pending state; TryGetValue
			// leaves Pending null when there is none.
			if (!p.HasGround)
				saved.TryGetValue(key, out p.Pending);
			Array.Copy(ground, p.Ground, FloodPage.Stride * FloodPage.Stride);
			Array.Copy(original, p.Original, FloodPage.Stride * FloodPage.Stride);
			p.HasGround = true;
			// Cleared here so RefreshTouched below handles only pages this call affected.
			touched.Clear();

			// With ready false the page gets ground but stays unloaded and non-authoritative, with
			// no depth restored. On loading, a pending snapshot restores depths and flags;
			// otherwise the page takes depths from loaded neighbours.
			if (!p.Loaded && ready)
			{
				p.Loaded = true;
				if (p.Pending != null)
					Load(p, p.Pending);
				else
					AdoptEdges(p);
				p.Pending = null;
			}
			p.Authority = authority && p.Loaded;

			// Reclaim runs on the restored depths and empties freshly filled samples, then Clamp
			// trims every depth to the new ground.
			if (p.Authority)
				Reclaim(p);
			if (p.Loaded)
				Clamp(p);

			p.Revision++;
			touched.Add(p);
			RefreshTouched();
			Wake();

			return p;
		}

		internal void ApplyRecord(int zx, int zz, ZoneState state)
		{
			// The record is kept even when its page is absent, so it applies once the zone
			// arrives.
			Remember(Key(zx, zz), state);
			FloodPage p = Page(zx, zz);
			if (p == null)
				return;
			// Until the page loads, the record waits as Pending for UpdateGround.
			if (!p.Loaded)
			{
				p.Pending = state;
				return;
			}

			touched.Clear();
			Load(p, state);
			Clamp(p);
			p.Revision++;
			touched.Add(p);
			RefreshTouched();
			Wake();
		}

		internal void SetDungeon(int zx, int zz, bool dungeon)
		{
			// No Wake: the dungeon flag only changes Custom, not the simulated nodes.
			FloodPage p = Page(zx, zz);
			if (p == null || p.Dungeon == dungeon)
				return;

			p.Dungeon = dungeon;
			touched.Clear();
			p.Revision++;
			touched.Add(p);
			RefreshTouched();
		}

		internal void Remove(int zx, int zz)
		{
			long key = Key(zx, zz);
			FloodPage p;
			if (!pages.TryGetValue(key, out p))
				return;
			// A loaded page is captured fresh; an unloaded one keeps its unapplied pending state.
			// An empty snapshot deletes the saved entry instead.
			if (p.Loaded)
				Remember(key, ZoneState.Capture(p));
			else if (p.Pending != null)
				Remember(key, p.Pending);

			pages.Remove(key);
			Wake();
		}

		void Remember(long key, ZoneState state)
		{
			if (state.Trivial)
				saved.Remove(key);
			else
				saved[key] = state;
		}

		void Load(FloodPage p, ZoneState state)
		{
			// Flags are only added here; reclaimed samples the page already has stay reclaimed.
			for (int i = 0; i < FloodPage.Stride * FloodPage.Stride; i++)
				if (state.Reclaimed[i])
					p.Reclaimed[i] = true;
			for (int i = 0; i < FloodPage.Stride * FloodPage.Stride; i++)
				p.Depth[i] = p.IsNode(i) ? state.DepthAt(i, p.Ground[i]) : 0f;

			AdoptEdges(p);
		}

		// A shared sample takes its depth from its loaded home zone; a zone that is
		// the sample's home pushes its own depth to the other copies.
		void AdoptEdges(FloodPage p)
		{
			for (int i = 0; i < FloodPage.Stride * FloodPage.Stride; i++)
			{
				// Only border samples can be shared, so interior ones are skipped.
				int lx = i % FloodPage.Stride, lz = i / FloodPage.Stride;
				if (lx != 0 && lx != FloodPage.Span && lz != 0 && lz != FloodPage.Span)
					continue;

				int x = p.OriginX + lx, z = p.OriginZ + lz;
				int n = Copies(x, z);
				if (n < 2)
					continue;

				// If any copy is reclaimed, every copy becomes reclaimed.
				bool reclaimed = false;
				for (int k = 0; k < n; k++)
					reclaimed |= copyPages[k].Reclaimed[copyIndex[k]];
				for (int k = 0; k < n; k++)
					if (reclaimed && !copyPages[k].Reclaimed[copyIndex[k]])
					{
						copyPages[k].Reclaimed[copyIndex[k]] = true;
						copyPages[k].Revision++;
						touched.Add(copyPages[k]);
					}

				FloodPage h;
				int hi;
				// When another page is the home, this page copies the home depth if that page is
				// loaded; when this page is home, or the home is missing, its own depth goes to
				// all copies.
				if (TryHome(x, z, out h, out hi) && h != p)
				{
					if (h.Loaded)
						p.Depth[i] = h.IsNode(hi) ? h.Depth[hi] : 0f;
				}
				else
					SetDepth(x, z, p.Depth[i]);
			}
		}

		void Reclaim(FloodPage p)
		{
			for (int i = 0; i < p.Ground.Length; i++)
			{
				// A home sample is reclaimed once its original height was at or below zero and its
				// ground now stands more than 0.05 above zero.
				if (!FloodPage.IsHome(i) || p.Reclaimed[i] || p.Original[i] > 0f || p.Ground[i] <= 0.05f)
					continue;

				int x = p.OriginX + i % FloodPage.Stride, z = p.OriginZ + i / FloodPage.Stride;
				int n = Copies(x, z);
				for (int k = 0; k < n; k++)
				{
					FloodPage q = copyPages[k];
					q.Reclaimed[copyIndex[k]] = true;
					q.PersistDirty = true;
					q.Revision++;
					touched.Add(q);
				}
				// Its water is removed on every copy.
				SetDepth(x, z, 0f);
			}
		}

		static void Clamp(FloodPage p)
		{
			for (int i = 0; i < p.Depth.Length; i++)
			{
				// Water may rise only to height zero, so a node holds at most -ground and other
				// samples none. Example: ground -1.5 with depth 2 is cut to 1.5. Callers add the
				// page to touched themselves.
				float max = p.IsNode(i) ? -p.Ground[i] : 0f;
				float depth = p.Depth[i];
				float kept = depth < 0f ? 0f : depth > max ? max : depth;
				if (kept != depth)
				{
					p.Depth[i] = kept;
					p.PersistDirty = true;
					p.Revision++;
				}
			}
		}

		void RefreshTouched()
		{
			foreach (FloodPage p in touched)
			{
				bool custom = false;
				for (int i = 0; i < p.Depth.Length && !custom; i++)
					custom = p.IsNode(i) && p.Ground[i] + p.Depth[i] < -0.02f;
				p.Custom = custom || p.Dungeon;
			}

			touched.Clear();
		}

		void RebuildNodes()
		{
			nodesDirty = false;
			nodeCount = 0;
			foreach (FloodPage p in pages.Values)
			{
				if (!p.HasGround || !p.Authority)
					continue;

				for (int lz = 0; lz < FloodPage.Span; lz++)
					for (int lx = 0; lx < FloodPage.Span; lx++)
					{
						int i = lz * FloodPage.Stride + lx;
						if (!p.IsNode(i))
							continue;

						// Node objects are reused across rebuilds; nodeCount, not nodes.Count, is
						// the active length.
						if (nodeCount == nodes.Count)
							nodes.Add(new Node());
						Node n = nodes[nodeCount++];
						n.Page = p;
						n.Index = i;
						n.Ground = p.Ground[i];
						n.Published = p.Depth[i];

						for (int k = 0; k < 4; k++)
						{
							n.Kind[k] = 0;

							int x = p.OriginX + lx + StepX[k], z = p.OriginZ + lz + StepZ[k];
							FloodPage o;
							int j;
							// TrySample returns the neighbour's home copy; a missing zone leaves
							// this direction unlinked.
							if (!TrySample(x, z, out o, out j))
								continue;

							float g = o.Ground[j];
							float crest = (n.Ground + g) * 0.5f;

							if (o.IsNode(j))
							{
								// A node neighbour links only if its home page is authoritative,
								// so water is not moved into samples this grid does not simulate.
								if (!(TryHome(x, z, out o, out j) && o.Authority))
									continue;
								n.Kind[k] = 1;
							}
							else if (o.IsSource(j) && g < 0f)
								n.Kind[k] = 2;
							else
								continue;

							n.Next[k] = o;
							n.NextIndex[k] = j;
							// Example: own ground -2 and neighbour -1 give midpoint -1.5, so Crest
							// = -1 and BackCrest = -1.5; water must clear the higher of the
							// midpoint and the far or near ground.
							n.Crest[k] = Math.Max(crest, g);
							n.BackCrest[k] = Math.Max(crest, n.Ground);
						}

						for (int k = 0; k < 4; k++)
							if (n.Kind[k] == 0)
								p.Flow[i * 4 + k] = 0f;
					}
			}
		}

		internal void Step(float seconds)
		{
			if (sleeping || seconds <= 0f)
				return;
			if (nodesDirty)
				RebuildNodes();
			if (nodeCount == 0)
			{
				sleeping = true;
				return;
			}

			// Sub-steps cover the elapsed time at MaxDt or less but are capped at MaxWork /
			// nodeCount. Example: 100000 nodes allow 2 sub-steps; if more were needed, dt stays at
			// MaxDt and less than the full time is simulated.
			int divisions = Math.Min((int)Math.Ceiling(seconds / FloodMath.MaxDt), Math.Max(1, MaxWork / nodeCount));
			float dt = Math.Min(FloodMath.MaxDt, seconds / divisions);
			bool moved = false;
			for (int d = 0; d < divisions; d++)
				moved |= Substep(dt);

			// Runs once per Step, not per sub-step, so copies and revisions change at most once
			// per call.
			Publish();
			if (!moved)
				sleeping = true;
		}

		/// <summary>
		/// One step in three passes: flows from current depths, scaling so no node sends more than
		/// it holds, then depth updates. Depths change only in the last pass, so node order does
		/// not alter the result. Returns false, with depths untouched, when nothing flows.
		/// </summary>
		bool Substep(float dt)
		{
			bool moved = false;
			for (int n = 0; n < nodeCount; n++)
			{
				Node b = nodes[n];
				FloodPage p = b.Page;
				int c = b.Index, f = c * 4;
				float depth = p.Depth[c], header = b.Ground + depth;

				for (int k = 0; k < 4; k++)
				{
					float flow = 0f;
					int kind = b.Kind[k];
					if (kind != 0)
					{
						FloodPage o = b.Next[k];
						int oi = b.NextIndex[k];
						// A dry node sends nothing; the far level is the neighbour's surface for a
						// node and zero for a source.
						if (depth > 0f)
							flow = FloodMath.Pipe(p.Flow[f + k], dt, header, kind == 1 ? o.Ground[oi] + o.Depth[oi] : 0f, b.Crest[k]);
						if (kind == 2)
						{
							// Water entering from a source is stored in the source's flow slot
							// facing back toward this node, where the third pass reads it as
							// inflow.
							int oo = oi * 4 + (k ^ 1);
							float reverse = FloodMath.Pipe(o.Flow[oo], dt, 0f, header, b.BackCrest[k]);
							o.Flow[oo] = reverse;
							moved |= reverse > 0f;
						}
					}

					p.Flow[f + k] = flow;
					moved |= flow > 0f;
				}
			}
			if (!moved)
				return false;

			// Outflow is limited by the water present, not by each neighbour separately.
			for (int n = 0; n < nodeCount; n++)
			{
				Node a = nodes[n];
				float[] flow = a.Page.Flow;
				int f = a.Index * 4;
				float outflow = (flow[f] + flow[f + 1] + flow[f + 2] + flow[f + 3]) * dt;
				float depth = a.Page.Depth[a.Index];
				if (outflow <= depth)
					continue;

				// Example: 0.3 of water with 0.5 of planned outflow scales every direction by 0.6.
				// Reverse flow from sources is not scaled.
				float scale = outflow > 0f ? depth / outflow : 0f;
				flow[f] *= scale;
				flow[f + 1] *= scale;
				flow[f + 2] *= scale;
				flow[f + 3] *= scale;
			}

			for (int n = 0; n < nodeCount; n++)
			{
				Node b = nodes[n];
				FloodPage p = b.Page;
				int f = b.Index * 4;
				float net = -(p.Flow[f] + p.Flow[f + 1] + p.Flow[f + 2] + p.Flow[f + 3]);
				for (int k = 0; k < 4; k++)
					if (b.Kind[k] != 0)
						net += b.Next[k].Flow[b.NextIndex[k] * 4 + (k ^ 1)];

				float next = p.Depth[b.Index] + net * dt;
				// The surface may rise at most to 0.05 here.
				float max = 0.05f - b.Ground;
				p.Depth[b.Index] = next < 0f ? 0f : next > max ? max : next;
			}

			return true;
		}

		void Publish()
		{
			touched.Clear();
			for (int n = 0; n < nodeCount; n++)
			{
				Node b = nodes[n];
				FloodPage p = b.Page;
				int i = b.Index;
				float depth = p.Depth[i];
				float change = Math.Abs(depth - b.Published);
				// Changes under 0.0005 are held back, except a node that has just gone fully dry,
				// which is always published.
				if (change < 0.0005f && (depth != 0f || b.Published == 0f))
					continue;

				b.Published = depth;
				// SetDepth skips the home copy because its depth already matches, so this page is
				// marked here.
				p.Revision++;
				p.PersistDirty = true;
				touched.Add(p);
				SetDepth(p.OriginX + i % FloodPage.Stride, p.OriginZ + i / FloodPage.Stride, depth);
			}
			RefreshTouched();
		}

		/// <summary>
		/// Returns a signed mark for blending, negative for water, positive for dry. Sources return
		/// their ground, wet below zero with level 0; wet nodes return minus their depth with level
		/// at their surface; dry nodes return 1 and other samples at least 0.01.
		/// </summary>
		internal static float Mask(FloodPage p, int i, out bool wet, out float level)
		{
			float ground = p.Ground[i];
			if (p.IsSource(i))
			{
				wet = ground < 0f;
				level = 0f;
				return ground;
			}
			if (p.IsNode(i))
			{
				float d = p.Depth[i];
				// Depths of 0.005 or less count as dry.
				if (d > 0.005f)
				{
					wet = true;
					level = ground + d;
					return -d;
				}
				wet = false;
				level = ground;
				return 1f;
			}

			wet = false;
			level = 0f;
			return Math.Max(ground, 0.01f);
		}

		internal static int Classify(FloodPage p, int i, out float level)
		{
			bool wet;
			Mask(p, i, out wet, out level);
			// 1 wet, 2 dry node, 0 anything else.
			return wet ? 1 : (p.IsNode(i) ? 2 : 0);
		}

		internal bool Query(float x, float z, out bool wet, out float level)
		{
			wet = false;
			level = 0f;
			// Same zone choice as ZoneOf, using floor on float positions.
			int cx = (int)Math.Floor((x + 32f) / FloodPage.Span),
				cz = (int)Math.Floor((z + 32f) / FloodPage.Span);
			FloodPage p;
			if (!pages.TryGetValue(Key(cx, cz), out p) || !p.HasGround || !p.Custom)
				return false;

			float lx = x - p.OriginX, lz = z - p.OriginZ;
			// Cell corner clamped into the page; fx and fz are the bilinear weights inside that
			// cell.
			int ix = Math.Min(FloodPage.Span - 1, Math.Max(0, (int)Math.Floor(lx)));
			int iz = Math.Min(FloodPage.Span - 1, Math.Max(0, (int)Math.Floor(lz)));
			float fx = Math.Min(1f, Math.Max(0f, lx - ix)), fz = Math.Min(1f, Math.Max(0f, lz - iz));
			float outside = 0f, submerged = 0f, lift = 0f;
			for (int mask = 0; mask < 4; mask++)
			{
				int dx = mask & 1, dz = mask >> 1;
				int i = (iz + dz) * FloodPage.Stride + ix + dx;
				float weight = (dx == 1 ? fx : 1f - fx) * (dz == 1 ? fz : 1f - fz);
				float mark;
				bool mw;
				float mlevel;
				mark = Mask(p, i, out mw, out mlevel);
				outside += weight * mark;
				if (mw)
				{
					submerged += weight;
					lift += weight * mlevel;
				}
			}
			// Returns true while dry, so the caller knows the zone uses local water. Example:
			// halfway between a node with depth 0.4 and a dry node, outside = 0.5 * -0.4 + 0.5 * 1
			// = 0.3, so the point is dry.
			if (outside > -0.002f || submerged <= 0.0001f)
				return true;

			wet = true;
			// Level is the weight-averaged surface of the wet corners only.
			level = lift / submerged;
			return true;
		}
	}
}
