/*
 * Builds, compresses, stores and queries a line-of-sight graph over a navigation mesh. Generate
 * samples the nav mesh on a horizontal grid, puts a crouch point and a stand-up point above each
 * floor hit, and raycasts every pair of points in parallel. compressGraph_05 then replaces entries
 * that many visibility lists share with aggregate indices, and SaveBakedData and LoadBakedData
 * persist the result. A bucket dictionary keyed by grid cell snaps any world position to a nearby
 * graph point, and the VisibleBy, hidden-spot, cover and look-at queries expand that point's list
 * back to plain element indices. All of these share visibilityStruct and gridInfo, so Bake or
 * LoadBakedData must run before any query, and bucket keys only hold for the grid min and step the
 * dictionary was built with.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ixtarex.Templates;
using Ixtarex.Util;
using System.Diagnostics;
using System.Threading.Tasks;

using System.Linq;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Component that owns one visibility graph. Element indices come in pairs: an even index is a
	/// crouch-height point and the next odd index is the stand-up point above the same floor spot.
	/// The index helpers, the cover queries and the poly mapping all rely on this pairing.
	/// </summary>
	[Component("AI/Visibility Graph", false)]
	public class VisibilityGraphComponent : Component, IBakeable
	{
		/// <summary>
		/// Vertical sampling step in Generate and the reach of each floor probe. HeightCrouch and
		/// HeightStandUp are computed from it once, at static initialization (0.925 and 1.75 with
		/// the default), so assigning CharacterHeight later leaves them unchanged.
		/// </summary>
		public static float CharacterHeight = 1.85f;
		public static float HeightCrouch = CharacterHeight /2;
		public static float HeightStandUp = CharacterHeight - 0.1f;

		/// <summary>
		/// Horizontal spacing of the sample grid in X and Z; Y only enters the mesh hash. Setting
		/// the step refreshes the snapping threshold right away. The step is not stored in the
		/// baked file, so it must match the step used at bake time for bucket keys and thresholds
		/// to line up with loaded points.
		/// </summary>
		public Vector3 GridStep
		{
			get
			{
				return gridInfo.step;
			}
			set
			{
				gridInfo.step = value;
				hlp_updateThreshold();
			}
		}

		/// <summary>
		/// Set to true only at the end of a Generate that got past the nav-mesh checks;
		/// LoadBakedData does not set it.
		/// </summary>
		public bool IsInitialized { get; private set; }

		/// <summary>
		/// Nav mesh polys attached to each crouch/stand-up pair, indexed by element index / 2. A
		/// null entry means that no poly center snapped to that pair; it is saved as a zero count
		/// and read back as null.
		/// </summary>
		List<List<WeightedNavMeshPoly>> visGraph2WeightedNavMeshPolys = new List<List<WeightedNavMeshPoly>>();

		public override void OnStart()
		{
			base.OnStart();
			// The constructor writes the step fields directly and bypasses the setter, so the
			// snapping threshold stays 0 until this runs.
			hlp_updateThreshold();
		}

		/// <summary>
		/// Stores a quarter of the squared horizontal cell diagonal, which is the squared
		/// half-diagonal. With step 3 by 3: (9 + 9) / 4 = 4.5, so a point more than about 2.12
		/// units from the request horizontally is not accepted as a bucket hit.
		/// </summary>
		private void hlp_updateThreshold()
		{
			float lgh2D_SQ = (gridInfo.step.X * gridInfo.step.X) + (gridInfo.step.Z * gridInfo.step.Z);
			dist2D_SQ_threshold = lgh2D_SQ / 4f;
		}

		/// <summary>
		/// There is no range check: index must be below Count, and it may name either a crouch or a
		/// stand-up point.
		/// </summary>
		public Vector3 PositionFromIndex(int index)
		{
			return visibilityStruct.visibilityArray[index].position;
		}

		/// <summary>
		/// Two lists that share one ushort index space. A value below visibilityArray.Count names
		/// an element, and a value v at or above it names aggregates[v - Count]. An aggregate
		/// stands for both of its children, which may themselves be aggregates, so one entry in a
		/// list can stand for many elements.
		/// </summary>
		private class VisibilityStruct
		{
			public List<VisibilityElement> visibilityArray = new List<VisibilityElement>();
			public List<Aggregate> aggregates = new List<Aggregate>();
		}

		/// <summary>
		/// Live graph used by every query. Generate refills it, compressGraph_05 rewrites its lists
		/// in place, and LoadBakedData replaces both of its lists.
		/// </summary>
		VisibilityStruct visibilityStruct = new VisibilityStruct();
		/// <summary>
		/// Squared horizontal distance beyond which the nearest point in a bucket is not trusted
		/// and the neighbour search runs instead.
		/// </summary>
		float dist2D_SQ_threshold = 0;

		/// <summary>
		/// Average vertex of each nav mesh poly, keyed by poly index. It is null until the poly
		/// mapping in Generate or BuildPolyCenters runs, and the poly debug view refuses to turn on
		/// while it is null.
		/// </summary>
		Dictionary<int, Vector3> polyCenters;

		/// <summary>
		/// min is the rounded corner of the nav mesh bounds and is baked; max is only filled by
		/// Generate; step comes from GridStep. GenerateKey reads min and step.
		/// </summary>
		GridInfo gridInfo;

		/// <summary>
		/// Aggregate whose leaf points OnUpdate draws while ShowDebug is on; -1, or any value
		/// outside the aggregate list, draws nothing.
		/// </summary>
		[TemplateIgnore(true)]
		public int ShowDebugAggregate
		{
			get;
			set;
		} = -1;

		/// <summary>
		/// Parallel lists of debug boxes drawn each editor frame. Entry k of each list describes
		/// the same box, so they are always appended to and cleared together.
		/// </summary>
		List<Vector3> listAABB_pos = new List<Vector3>();
		List<float> listAABB_size = new List<float>();
		List<Color> listAABB_color = new List<Color>();

		/// <summary>
		/// Parallel lists of debug lines, kept in step the same way as the box lists.
		/// </summary>
		List<Vector3> listLines_begin = new List<Vector3>();
		List<Vector3> listLines_end = new List<Vector3>();
		List<Color> listLines_color = new List<Color>();

		public VisibilityGraphComponent()
		{
			gridInfo.step.X = 3;
			gridInfo.step.Y = 1;
			gridInfo.step.Z = 3;

			// The baked-data handle is tied to this component; UseBaseFileName recreates it when
			// toggled.
			bakedData = BakedData.Create(this);
		}

		public override void OnPostStart()
		{
			// Only the format version is compared here, so data baked for another mesh or step
			// still loads; IsDirty is what also checks the mesh hash.
			if (saveVersion == bakedData.Version)
				LoadBakedData();
		}

		// Baked data
		private const int saveVersion = 8;
		BakedData bakedData;

		/// <summary>
		/// Writes the layout that LoadBakedData reads, field for field. The file holds grid min as
		/// three floats; a ushort element count and, per element, its expanded size, its position
		/// and a visibility list with a ushort length; a ushort aggregate count with two ushort
		/// children each; and a ushort count of poly lists, each a ushort length followed by int
		/// poly index and float weight pairs. Counts are written as ushort, so every list must stay
		/// at or below 65535 entries.
		/// </summary>
		private void SaveBakedData()
		{
			bakedData.Version = saveVersion;
			// The hash and version are stored with the data so that IsDirty can later tell whether
			// the nav mesh or GridStep has changed since baking.
			bakedData.Hash = GetMeshesHash();
			using (var file = bakedData.Write())
				using (var writer = new System.IO.BinaryWriter(file))
			{



				writer.Write(gridInfo.min.X);
				writer.Write(gridInfo.min.Y);
				writer.Write(gridInfo.min.Z);


				writer.Write((ushort)visibilityStruct.visibilityArray.Count);
				for (int i = 0; i < visibilityStruct.visibilityArray.Count; i++)
				{
					var element = visibilityStruct.visibilityArray[i];
					writer.Write(element.expandedSize);
					writer.Write(element.position.X);
					writer.Write(element.position.Y);
					writer.Write(element.position.Z);
					writer.Write((ushort)element.visibleByIndex.Count);
					for (int j = 0; j < element.visibleByIndex.Count; j++)
					{
						writer.Write(element.visibleByIndex[j]);
					}
				}
				writer.Write((ushort)visibilityStruct.aggregates.Count);
				for (int i = 0; i < visibilityStruct.aggregates.Count; i++)
				{
					writer.Write(visibilityStruct.aggregates[i].Child0);
					writer.Write(visibilityStruct.aggregates[i].Child1);
				}
				writer.Write((ushort)visGraph2WeightedNavMeshPolys.Count);
				for(int i = 0; i < visGraph2WeightedNavMeshPolys.Count; i++) {
					List<WeightedNavMeshPoly> list = visGraph2WeightedNavMeshPolys[i];
					// Null means no polys for this pair. Writing a zero length keeps the later
					// lists at their positions, and LoadBakedData turns a zero length back into
					// null.
					if(list == null) {
						writer.Write((ushort)0);
						continue;
					}
					writer.Write((ushort)list.Count);
					foreach(WeightedNavMeshPoly wmp in list) {
						writer.Write(wmp.polyIdx);
						writer.Write(wmp.weight);
					}
				}
			}
		}

		/// <summary>
		/// Takes an element index and halves it, so crouch index 6 and stand-up index 7 both read
		/// pair 3. The caller's list is reused after being cleared, or created when null, and is
		/// left empty when the pair has no polys. The halved index must be below the number of
		/// pairs, or the list lookup throws.
		/// </summary>
		public void GetPolyListForVisGraphElement(int iVisGraph, ref List<int> polyIndices) {
			iVisGraph = iVisGraph / 2;
			if(polyIndices == null) {
				polyIndices = new List<int>();
			} else {
				polyIndices.Clear();
			}
			List<WeightedNavMeshPoly> list = visGraph2WeightedNavMeshPolys[iVisGraph];
			if(list == null) {
				return;
			}
			for(int i = 0; i < list.Count; i++) {
				polyIndices.Add(list[i].polyIdx);
			}
		}

		/// <summary>
		/// Editor verb that reloads the baked data on demand, whatever the stored version.
		/// </summary>
		[Verb]
		public void LoadBaked()
		{
			LoadBakedData();
		}

		/// <summary>
		/// Reads the same fields in the same order as SaveBakedData, and returns false without
		/// touching any state when nothing is baked. gridInfo.min must be restored before
		/// indexVisibilityList runs, because bucket keys are computed relative to it.
		/// </summary>
		private bool LoadBakedData()
		{
			if (!bakedData.Exists)
				return false;
			using (var file = bakedData.Read())
				using (var reader = new System.IO.BinaryReader(file.BufferStream()))
			{


				gridInfo.min.X = reader.ReadSingle();
				gridInfo.min.Y = reader.ReadSingle();
				gridInfo.min.Z = reader.ReadSingle();


				ushort visibilityCount = reader.ReadUInt16();
				// Fresh lists replace the old ones, so any list reference taken from the previous
				// graph is no longer the live one.
				visibilityStruct.visibilityArray = new List<VisibilityElement>(visibilityCount);
				for (ushort i = 0; i < visibilityCount; i++)
				{
					VisibilityElement element = new VisibilityElement();
					element.expandedSize = reader.ReadUInt16();
					element.position.X = reader.ReadSingle();
					element.position.Y = reader.ReadSingle();
					element.position.Z = reader.ReadSingle();
					ushort totalVisible = reader.ReadUInt16();
					element.visibleByIndex.Capacity = totalVisible;
					for (ushort j = 0; j < totalVisible; j++)
					{
						element.visibleByIndex.Add(reader.ReadUInt16());
					}
					visibilityStruct.visibilityArray.Add(element);
				}
				ushort aggregateCount = reader.ReadUInt16();
				visibilityStruct.aggregates = new List<Aggregate>(aggregateCount);
				for (ushort i = 0; i < aggregateCount; i++)
				{
					Aggregate aggr;
					aggr.Child0 = reader.ReadUInt16();
					aggr.Child1 = reader.ReadUInt16();
					visibilityStruct.aggregates.Add(aggr);
				}
				// Rebuilds the position buckets as soon as positions are known; the poly lists
				// that follow are not needed for it.
				indexVisibilityList();
				ushort visGraph2WeightedNavMeshPolysCount = reader.ReadUInt16();
				visGraph2WeightedNavMeshPolys = new List<List<WeightedNavMeshPoly>>(visGraph2WeightedNavMeshPolysCount);
				for(int i = 0; i < visGraph2WeightedNavMeshPolysCount; i++) {
					ushort listCount = reader.ReadUInt16();
					// A zero length is the marker that SaveBakedData writes for a null list.
					if(listCount == 0) {
						visGraph2WeightedNavMeshPolys.Add(null);
						continue;
					}
					List<WeightedNavMeshPoly> list = new List<WeightedNavMeshPoly>(listCount);
					for(int j = 0; j < listCount; j++) {
						int polyIdx = reader.ReadInt32();
						float weight = reader.ReadSingle();
						list.Add(new WeightedNavMeshPoly(polyIdx, weight));
					}
					visGraph2WeightedNavMeshPolys.Add(list);
				}
			}
			return true;
		}

		private bool compareVisGraph(VisibilityStruct visibilityStruct_A, VisibilityStruct visibilityStruct_B)
		{
			if(visibilityStruct_A.aggregates.Count != visibilityStruct_B.aggregates.Count)
				return false;
			if(visibilityStruct_A.visibilityArray.Count != visibilityStruct_B.visibilityArray.Count)
				return false;
			for(int i = 0; i < visibilityStruct_A.aggregates.Count; i++ )
			{
				if( !(visibilityStruct_A.aggregates[i].Child0 == visibilityStruct_B.aggregates[i].Child0
				   && visibilityStruct_A.aggregates[i].Child1 == visibilityStruct_B.aggregates[i].Child1))
				{
					return false;
				}
			}
			for(int i = 0; i < visibilityStruct_A.visibilityArray.Count; i++ )
			{
				if(visibilityStruct_A.visibilityArray[i].position != visibilityStruct_B.visibilityArray[i].position)
					return false;
				if(visibilityStruct_A.visibilityArray[i].visibleByIndex.Count != visibilityStruct_B.visibilityArray[i].visibleByIndex.Count)
					return false;
				for(int j = 0; j < visibilityStruct_A.visibilityArray[i].visibleByIndex.Count; j++)
				{
					if(visibilityStruct_A.visibilityArray[i].visibleByIndex[j] != visibilityStruct_B.visibilityArray[i].visibleByIndex[j]) {
						return false;
					}
				}
			}
			return true;
		}

		private void sortGraphByIndex(VisibilityStruct visibilityStruct)
		{
			for(int i = 0; i < visibilityStruct.visibilityArray.Count; i++ )
			{
				visibilityStruct.visibilityArray[i].visibleByIndex = (visibilityStruct.visibilityArray[i].visibleByIndex.OrderBy(c=>c)).ToList();
			}
		}

		private void uncompressVisGraph(VisibilityStruct visibilityStruct)
		{
			for(int i = 0; i < visibilityStruct.visibilityArray.Count; i++)
			{
				int j = 0;
				while(j < visibilityStruct.visibilityArray[i].visibleByIndex.Count)
				{
					int idx = visibilityStruct.visibilityArray[i].visibleByIndex[j];
					if(idx >= visibilityStruct.visibilityArray.Count)
					{
						int idxAggr = idx - visibilityStruct.visibilityArray.Count;

						visibilityStruct.visibilityArray[i].visibleByIndex.RemoveAt(j);
						List<ushort> listOut = new List<ushort>();
						expandItem(visibilityStruct.aggregates[idxAggr].Child0, ref listOut, null);
						expandItem(visibilityStruct.aggregates[idxAggr].Child1, ref listOut, null);
						visibilityStruct.visibilityArray[i].visibleByIndex.AddRange(listOut);
					}
					else
					{
						j++;
					}
				}
			}
			visibilityStruct.aggregates = new List<Aggregate>();
		}

		private void copyGraph(VisibilityStruct visibilityStruct, out VisibilityStruct visibilityStruct_copy)
		{
			visibilityStruct_copy = new VisibilityStruct();

			visibilityStruct_copy.aggregates = new List<Aggregate>(visibilityStruct.aggregates.Count);
			Aggregate aggrRef;
			aggrRef.Child0 = 0;
			aggrRef.Child1 = 0;
			for(int i = 0; i < visibilityStruct.aggregates.Count; i++)
			{
				visibilityStruct_copy.aggregates.Add(aggrRef);
			}
			for(int i = 0; i < visibilityStruct.aggregates.Count; i++)
			{
				visibilityStruct_copy.aggregates[i] = visibilityStruct.aggregates[i];
			}

			visibilityStruct_copy.visibilityArray = new List<VisibilityElement>(visibilityStruct.visibilityArray.Count);
			VisibilityElement defValue = new VisibilityElement();
			defValue.position = Vector3.Zero;
			defValue.visibleByIndex = null;
			for(int i = 0; i < visibilityStruct.visibilityArray.Count; i++) {
				visibilityStruct_copy.visibilityArray.Add(defValue);
			}

			for(int i = 0; i < visibilityStruct.visibilityArray.Count; i++)
			{
				VisibilityElement copyEl = new VisibilityElement();
				copyEl.position = visibilityStruct.visibilityArray[i].position;
				copyEl.visibleByIndex = new List<ushort>(visibilityStruct.visibilityArray[i].visibleByIndex);
				visibilityStruct_copy.visibilityArray[i] = copyEl;
			}

		}

		/// <summary>
		/// Serializes a graph with int counts instead of the baked ushort counts. With countOnly
		/// set, the bytes go to a NullStream whose Length becomes the return value, which is how
		/// computeCost measures a graph; otherwise 0 is returned. Both paths set bakedData.Version
		/// and Hash. Example: two elements with three entries each and no aggregates take 4 + 2 ×
		/// (12 + 4 + 3 × 2) + 4 = 52 bytes.
		/// </summary>
		private long SaveCachedData(VisibilityStruct visibilityStruct, bool countOnly = false)
		{
			long totalSize = 0;
			bakedData.Version = saveVersion;
			bakedData.Hash = GetMeshesHash();

			using(Stream file = (countOnly ? (Stream)new Ixtarex.Util.NullStream() : (Stream)bakedData.Write())) {
				using(var writer = new System.IO.BinaryWriter(file)) {
					writer.Write(visibilityStruct.visibilityArray.Count);

					for(int i = 0; i < visibilityStruct.visibilityArray.Count; i++) {
						writer.Write(visibilityStruct.visibilityArray[i].position.X);
						writer.Write(visibilityStruct.visibilityArray[i].position.Y);
						writer.Write(visibilityStruct.visibilityArray[i].position.Z);
						writer.Write(visibilityStruct.visibilityArray[i].visibleByIndex.Count);
						for(int j = 0; j < visibilityStruct.visibilityArray[i].visibleByIndex.Count; j++) {
							writer.Write(visibilityStruct.visibilityArray[i].visibleByIndex[j]);
						}
					}
					writer.Write(visibilityStruct.aggregates.Count);
					for(int i = 0; i < visibilityStruct.aggregates.Count; i++) {
						writer.Write(visibilityStruct.aggregates[i].Child0);
						writer.Write(visibilityStruct.aggregates[i].Child1);
					}
				}
				// Length is read after the writer block has ended, so every byte the writer
				// buffered has been flushed into the stream.
				if(countOnly) {
					totalSize = ((Ixtarex.Util.NullStream)file).Length;
				}
			}
			
			return totalSize;
		}

		/// <summary>
		/// Pair node of the compression tree. Where compressGraph_05 creates aggregates, Child0 is
		/// set to the smaller index. Each child is either an element index or another aggregate
		/// index in the shared space.
		/// </summary>
		struct Aggregate
		{
			public ushort Child0;
			public ushort Child1;
		}
		/// <summary>
		/// Bookkeeping for one aggregate during compression: its index in the shared space, the
		/// round that created it (1 for element pairs, one higher for each later round), and the
		/// elements that see it.
		/// </summary>
		struct AggregateInfos
		{
			public ushort index;
			public ushort level;
			public List<ushort> visibleByIndex;
		}
		struct GridInfo
		{
			public Vector3 min;
			public Vector3 max;
			public Vector3 step;
		}

		/// <summary>
		/// Turns on the aggregate drawing in OnUpdate. It also makes IndexFromPosition replace the
		/// line lists with the candidates it measured.
		/// </summary>
		[TemplateIgnore(true)]
		public bool ShowDebug { get; set; }

		bool showWholeGraph;

		[TemplateIgnore(true)]
		public bool ShowWholeGraph
		{
			get
			{
				return showWholeGraph;
			}
			// Setting true appends one small green box per element without clearing what is
			// already queued. Setting false clears every debug box and line, including those added
			// by other views.
			set
			{
				if(!value)
				{
					showWholeGraph = false;
					ClearDebugLists();
				}
				else
				{
					showWholeGraph = true;
					for(int i = 0; i < visibilityStruct.visibilityArray.Count; i++)
					{
						listAABB_pos.Add(visibilityStruct.visibilityArray[i].position);
						listAABB_size.Add(0.1f);
						listAABB_color.Add(Color.Green);
					}
				}
			}

		}

		bool showVisGraphWeightedNavMeshPolys;
		[TemplateIgnore(true)]
		public bool ShowVisGraphWeightedNavMeshPolys {
			get {
				return showVisGraphWeightedNavMeshPolys;
			}
			set {
				if(!value)
				{
					showVisGraphWeightedNavMeshPolys = value;
					ClearDebugLists();
				}
				else
				{
					if(polyCenters == null)
						return;
					showVisGraphWeightedNavMeshPolys = value;
					
					for(int i = 0; i < visGraph2WeightedNavMeshPolys.Count; ++i) {
						List<WeightedNavMeshPoly> list = visGraph2WeightedNavMeshPolys[i];
						if(list == null) {
							continue;
						}
						
						// Pair i is drawn from its crouch element at index i * 2, the inverse of
						// the halving in GetPolyListForVisGraphElement.
						int iVisGraph = i * 2;
						Vector3 pos = PositionFromIndex(iVisGraph);

						// Display lines from visGraph point to poly centers
						foreach(WeightedNavMeshPoly wmeshPoly in list) {
							int iPoly = wmeshPoly.polyIdx;
							Vector3 polyCenter;
							polyCenter = polyCenters[iPoly];
							
							listLines_begin.Add(pos);
							listLines_end.Add(polyCenter);
							listLines_color.Add(Color.Purple);
						}
					}
				}
			}
		}

		public override void OnUpdate()
		{
			base.OnUpdate();
			// The bounds test on ShowDebugAggregate keeps the default of -1 from indexing the
			// aggregate list.
			if(ShowDebug && ShowDebugAggregate >= 0 && ShowDebugAggregate < visibilityStruct.aggregates.Count)
			{
				Vector3 halfSize = Vector3.One * 0.25f;
				int aggrIndex = ShowDebugAggregate;
				// Expanding both children recursively yields only leaf element indices, so every
				// box lands on a real point. The expansion is redone every frame.
				List<ushort> listOut = new List<ushort>();
				expandItem(visibilityStruct.aggregates[aggrIndex].Child0, ref listOut, null);
				expandItem(visibilityStruct.aggregates[aggrIndex].Child1, ref listOut, null);
				for(int i = 0; i < listOut.Count; i++)
				{
					ushort idx = listOut[i];
					Vector3 pos = visibilityStruct.visibilityArray[idx].position;
					DrawDebug.DrawAABB(pos - halfSize, pos + halfSize, Color.Red);
				}
			}
		}

		public override void OnEditorUpdate()
		{
			base.OnEditorUpdate();
			// Redraws the queued boxes and lines every editor frame. Nothing is removed here, so
			// the lists keep their content until a view clears them.
			for(int i = 0; i < listAABB_color.Count; i++)
			{
				Vector3 halfSize = Vector3.One * listAABB_size[i] / 2f;
				DrawDebug.DrawAABB(listAABB_pos[i] - halfSize, listAABB_pos[i] + halfSize, listAABB_color[i]);
			}
			for(int i = 0; i < listLines_color.Count; i++)
			{
				DrawDebug.DrawLine(listLines_begin[i], listLines_end[i], listLines_color[i]);
			}
		}

		/// <summary>
		/// Empties all six lists together so that box entries and line entries stay aligned.
		/// </summary>
		public void ClearDebugLists()
		{
			listAABB_pos.Clear();
			listAABB_size.Clear();
			listAABB_color.Clear();
			listLines_begin.Clear();
			listLines_end.Clear();
			listLines_color.Clear();
		}

		public Vector3 GetVisibilityElementPosition(int i)
		{
			return visibilityStruct.visibilityArray[i].position;
		}

		/// <summary>
		/// Returns a copy of element i's list with every aggregate replaced by its leaf elements,
		/// so the stored compressed list is left intact. The order follows the expansion, not index
		/// order.
		/// </summary>
		public List<ushort> VisibleByIndex(int i)
		{
			List<ushort> indices = visibilityStruct.visibilityArray[i].visibleByIndex.ToList();
			expandAggregatesList(ref indices, visibilityStruct, true, null);
			return indices;
		}

        public int Count
        {
            get { return visibilityStruct.visibilityArray.Count; }
        }

		private void bindFakeVisibility(ushort i, ushort j)
		{
			visibilityStruct.visibilityArray[i].visibleByIndex.Add(j);
			visibilityStruct.visibilityArray[j].visibleByIndex.Add(i);
		}

		private void Generate_fake_01()
		{
			visibilityStruct = new VisibilityStruct();
			visibilityStruct.aggregates  = new List<Aggregate>();
			visibilityStruct.visibilityArray = new List<VisibilityElement>();
			VisibilityElement vis = new VisibilityElement();
			int capa = 10;
			for(int i = 0; i < capa; i++ )
			{
				visibilityStruct.visibilityArray.Add(new VisibilityElement());
			}
			visibilityStruct.visibilityArray[0].visibleByIndex.Add(0);
			bindFakeVisibility(0, 3);
			bindFakeVisibility(0, 4);

			visibilityStruct.visibilityArray[1].visibleByIndex.Add(1);
			bindFakeVisibility(0, 5);
			bindFakeVisibility(0, 6);
			bindFakeVisibility(0, 7);
			bindFakeVisibility(0, 8);
			bindFakeVisibility(0, 9);

			visibilityStruct.visibilityArray[2].visibleByIndex.Add(2);
			bindFakeVisibility(2, 3);
			bindFakeVisibility(2, 4);
			bindFakeVisibility(2, 8);

			visibilityStruct.visibilityArray[3].visibleByIndex.Add(3);
			bindFakeVisibility(3, 5);
			bindFakeVisibility(3, 7);
			bindFakeVisibility(3, 9);

			visibilityStruct.visibilityArray[4].visibleByIndex.Add(4);
			bindFakeVisibility(4, 5);

			visibilityStruct.visibilityArray[5].visibleByIndex.Add(5);
			bindFakeVisibility(5, 6);

			visibilityStruct.visibilityArray[6].visibleByIndex.Add(6);

			visibilityStruct.visibilityArray[7].visibleByIndex.Add(7);
			bindFakeVisibility(7, 8);
			bindFakeVisibility(7, 9);

			visibilityStruct.visibilityArray[8].visibleByIndex.Add(8);
			bindFakeVisibility(8, 9);

			visibilityStruct.visibilityArray[9].visibleByIndex.Add(9);
		}

		private void showConsoleGraph(VisibilityStruct visibilityStruct, List<AggregateInfos> listAggregateInfos)
		{
			for(int i = 0; i < visibilityStruct.visibilityArray.Count; i++ )
			{
				visibilityStruct.visibilityArray[i].visibleByIndex.Sort();
				string str = i + "  ";
				for(int j = 0; j < visibilityStruct.visibilityArray[i].visibleByIndex.Count; j++)	
				{
					str += " " + visibilityStruct.visibilityArray[i].visibleByIndex[j];
				}
			}
			for(int i = 0; i < visibilityStruct.aggregates.Count; i++ )
			{
				string str = (i + visibilityStruct.visibilityArray.Count) + "  (" + listAggregateInfos[i].level + ")";
				str += " " + visibilityStruct.aggregates[i].Child0;
				str += " " + visibilityStruct.aggregates[i].Child1;
				str += " : ";

				for(int j = 0; j < listAggregateInfos[i].visibleByIndex.Count; j++)	
				{
					str += " " + listAggregateInfos[i].visibleByIndex[j];
				}
			}
		}

		/// <summary>
		/// Rebuilds the raw, uncompressed graph from the first NavMeshComponent found. The steps
		/// run in a fixed order, because each one reads the previous one's output: bounds, point
		/// sampling, pairwise visibility, bucket index, then poly mapping. It returns early,
		/// leaving the old graph and IsInitialized untouched, when there is no nav mesh or no
		/// detail triangles.
		/// </summary>
		public void Generate()
		{
			var lastDisplay = DateTime.MinValue;

            NavMeshComponent navMeshComp = World.Root.AllComponents.OfType<NavMeshComponent>().FirstOrDefault();

			if (navMeshComp == null)
				return;

            if (!navMeshComp.IsInitialized)
                navMeshComp.Initialize();

            var triangles = navMeshComp.GetDetailMeshTriangles();

			if (triangles == null)
				return;
			
			// The bounds start inverted so that the first vertex sets both corners.
			gridInfo.min.X = Single.MaxValue;
			gridInfo.min.Y = Single.MaxValue;
			gridInfo.min.Z = Single.MaxValue;

			gridInfo.max.X = Single.MinValue;
			gridInfo.max.Y = Single.MinValue;
			gridInfo.max.Z = Single.MinValue;
			Vector3 v = Vector3.Zero;
			for(int i = 0; i < triangles.Length; i++)
			{
				v = triangles[i];
				if(v.X < gridInfo.min.X)
				{
					gridInfo.min.X = v.X;
				}
				if(v.Y < gridInfo.min.Y)
				{
					gridInfo.min.Y = v.Y;
				}
				if(v.Z < gridInfo.min.Z)
				{
					gridInfo.min.Z = v.Z;
				}

				if(v.X > gridInfo.max.X)
				{
					gridInfo.max.X = v.X;
				}
				if(v.Y > gridInfo.max.Y)
				{
					gridInfo.max.Y = v.Y;
				}
				if(v.Z > gridInfo.max.Z)
				{
					gridInfo.max.Z = v.Z;
				}
			}
			// Bounds are rounded to whole units with ties away from zero, so 2.5 becomes 3 and
			// -2.5 becomes -3. This puts the grid origin, and with it every bucket key, on an
			// integer coordinate.
			gridInfo.min.X = (float)Math.Round(gridInfo.min.X, 0, MidpointRounding.AwayFromZero);
			gridInfo.min.Y = (float)Math.Round(gridInfo.min.Y, 0, MidpointRounding.AwayFromZero);
			gridInfo.min.Z = (float)Math.Round(gridInfo.min.Z, 0, MidpointRounding.AwayFromZero);

			gridInfo.max.X = (float)Math.Round(gridInfo.max.X, 0, MidpointRounding.AwayFromZero);
			gridInfo.max.Y = (float)Math.Round(gridInfo.max.Y, 0, MidpointRounding.AwayFromZero);
			gridInfo.max.Z = (float)Math.Round(gridInfo.max.Z, 0, MidpointRounding.AwayFromZero);

			// One worker per core but one, and at least one.
			int step = Math.Max(1, Environment.ProcessorCount - 1);
            //--------------------------------------------
			visibilityStruct.visibilityArray.Clear();
			// Both lists are emptied before the workers fill them, so no aggregate from an earlier
			// bake remains to point at element indices that have been replaced.
			visibilityStruct.aggregates.Clear();
			List<VisibilityGenerationThread> listgenThread = new List<VisibilityGenerationThread>();
			List<Task> tasks = new List<Task>();
            for (int i = 0; i < step; i++)
			{
				// Every worker walks the same lattice and keeps only the cells whose running
				// counter matches its modulo, so the workers split the cells without overlap.
				// gridInfo is a struct and is copied into each worker.
				VisibilityGenerationThread visGenTh = new VisibilityGenerationThread(i, step, gridInfo, navMeshComp, CharacterHeight, HeightCrouch, HeightStandUp);
				listgenThread.Add(visGenTh);
				tasks.Add(Task.Run(() => visGenTh.run()));
			}

            //--------------------------------------------
			foreach(var t in tasks)
			{
                t.Wait();
			}
			// Worker lists are appended in worker order once all tasks have finished. Each worker
			// adds a crouch point and a stand-up point together, so pairs stay at adjacent
			// even/odd positions, although the final order is not grid order.
			for(int i = 0; i < step; i ++)
			{
				visibilityStruct.visibilityArray.AddRange(listgenThread[i].list);
			}

            //--------------------------------------------

			step = Math.Max(1, Environment.ProcessorCount - 1);
			// Workers 1 to step - 1 run as tasks, while worker 0 runs on the calling thread with
			// the log. With one usable core only the inline worker runs and tasks2 stays empty.
			List<VisibilityComputationThread> listVisCompThread = new List<VisibilityComputationThread>();
			List<Task> tasks2 = new List<Task>();
			for (int i = 1; i < step; i++)
			{
				VisibilityComputationThread visCompTh = new VisibilityComputationThread(i, step, visibilityStruct.visibilityArray, (i == 0) ? this.Log : null, World);
				listVisCompThread.Add(visCompTh);
				tasks2.Add(Task.Run(() => { visCompTh.run(); }));
			}
			{
				int i = 0;
				VisibilityComputationThread visCompTh = new VisibilityComputationThread(i, step, visibilityStruct.visibilityArray, (i == 0) ? this.Log : null, World);
				visCompTh.run();
			}
			// tasks2 holds one task per background worker, step - 1 in all, and every one is
			// awaited before the lists are read.
			for (int i = 0; i < step - 1; i++)
			{
				tasks2[i].Wait();
			}

			// The bucket index must exist before the poly mapping, because that mapping snaps poly
			// centers through IndexFromPosition.
			indexVisibilityList();

			init_visGraphElement2NasMeshPoly_nearestNavMeshPolyForEachVisGraphElmt(navMeshComp);
			IsInitialized = true;
		}

		/// <summary>
		/// Groups element indices by GenerateKey bucket. Keys ignore height, so all floors above
		/// one cell share a bucket. Each bucket is created together with its first index, so no
		/// stored bucket is ever empty, which lets lookups assume a nearest candidate exists.
		/// </summary>
		private void indexVisibilityList()
		{
			if(visibilityStruct.visibilityArray == null)
				return;
			requestDictionary.Clear();
			{
				ReqDictKey key;
				ReqDictValue value;
				for(int i = 0; i < visibilityStruct.visibilityArray.Count; i++)
				{
					Vector3 pos = visibilityStruct.visibilityArray[i].position;
					GenerateKey(pos, out key);
					if(requestDictionary.TryGetValue(key, out value))
					{
						value.shortListIndices.Add(i);
					}
					else
					{
						ReqDictValue newValue = new ReqDictValue();
						newValue.shortListIndices.Add(i);
						requestDictionary[key] = newValue;
					}
				}
			}
		}

		/// <summary>
		/// The center of each poly is the plain average of its distinct vertices; a vertex shared
		/// by several triangles counts once because the sets are HashSets.
		/// </summary>
		private Dictionary<int, Vector3> buildPolyCenters(Dictionary<int, HashSet<Vector3>> dicoPolyVectices) {
			Dictionary<int, Vector3> centers = new Dictionary<int, Vector3>();
			foreach(var kvp in dicoPolyVectices) {
				int iPoly = kvp.Key;
				HashSet<Vector3> verts = kvp.Value;
				centers[iPoly] = LinqExtensions.Average(verts);
			}
			return centers;
		}

		[Verb]
		public void BuildPolyCenters() {
			Dictionary<int, HashSet<Vector3>> dicoPolyVectices = buildDicoPolyVertices(World.Root.AllComponents.OfType<NavMeshComponent>().FirstOrDefault());
			polyCenters = buildPolyCenters(dicoPolyVectices);
		}
		
		/// <summary>
		/// Maps each nav mesh poly to the graph pair nearest its center, with weight 1. Nav mesh
		/// triangle data is requested once if it is missing; if it is still missing, the previous
		/// mapping is kept. A stand-up hit is turned into its crouch index before halving: stand-up
		/// 7 becomes crouch 6, then pair 3. A poly whose center finds no nearby point gets no
		/// entry.
		/// </summary>
		void init_visGraphElement2NasMeshPoly_nearestNavMeshPolyForEachVisGraphElmt(NavMeshComponent navMesh) {
			if(navMesh.TrianglePolys == null) {
				navMesh.SetNavMeshInfos();
			}
			if(navMesh.TrianglePolys == null) {
				return;
			}
			
			Dictionary<int, HashSet<Vector3>> dicoPolyVectices = buildDicoPolyVertices(navMesh);		
			polyCenters = buildPolyCenters(dicoPolyVectices);
			// One null slot per pair, so that slots can be filled in whatever order the polys are
			// visited.
			int nbVisGraphElements = visibilityStruct.visibilityArray.Count / 2;
			visGraph2WeightedNavMeshPolys = new List<List<WeightedNavMeshPoly>>(nbVisGraphElements);
			for(int i = 0; i < nbVisGraphElements; i++) {
				visGraph2WeightedNavMeshPolys.Add(null);
			}

			foreach(var kvp in dicoPolyVectices) {
				int iPoly = kvp.Key;
				HashSet<Vector3> verts = kvp.Value;
				int iVisGraph;
				Vector3 polyCenter = polyCenters[iPoly];
				if(IndexFromPosition(polyCenter, out iVisGraph)) {
					if(IsStandUpIndex(iVisGraph)) {
						iVisGraph = CrouchIdxFromStandUpIdx(iVisGraph);
					}
					iVisGraph = iVisGraph / 2;

					if(visGraph2WeightedNavMeshPolys[iVisGraph] == null)
						visGraph2WeightedNavMeshPolys[iVisGraph] = new List<WeightedNavMeshPoly>(1);
					float weight = 1f;
					visGraph2WeightedNavMeshPolys[iVisGraph].Add(new WeightedNavMeshPoly(iPoly, weight));
				}
			}
		}

		/// <summary>
		/// Collects, for each poly index in TrianglePolys, the distinct vertices of its triangles.
		/// Triangle t uses vertices 3t, 3t+1 and 3t+2 of TriangleVertices.
		/// </summary>
		private static Dictionary<int, HashSet<Vector3>> buildDicoPolyVertices(NavMeshComponent navMesh) {
			Dictionary<int, HashSet<Vector3>> dicoPolyVectices = new Dictionary<int, HashSet<Vector3>>();
			for(int i = 0; i < navMesh.Counters.TriangleCount; i++) {
				Vector3 a = navMesh.TriangleVertices[i * 3 + 0];
				Vector3 b = navMesh.TriangleVertices[i * 3 + 1];
				Vector3 c = navMesh.TriangleVertices[i * 3 + 2];
				int polyIdx = navMesh.TrianglePolys[i];

				HashSet<Vector3> hashSet;
				if(dicoPolyVectices.TryGetValue(polyIdx, out hashSet)) {
					hashSet.Add(a);
					hashSet.Add(b);
					hashSet.Add(c);
				} else {
					hashSet = new HashSet<Vector3>();
					hashSet.Add(a);
					hashSet.Add(b);
					hashSet.Add(c);
					dicoPolyVectices[polyIdx] = hashSet;
				}
			}

			return dicoPolyVectices;
		}

		/// <summary>
		/// Expands aggregate entries in place. With removeAggregates, each aggregate slot is
		/// overwritten by Child0, Child1 is appended, and i does not advance, so Child0 is checked
		/// again; appended children are reached later by the same loop, so nesting of any depth
		/// ends as leaves. Without it the aggregate stays and both children are appended. Example
		/// with Count 10, aggregates[0] = (1, 2) and aggregates[2] = (4, 10): [3, 12] becomes [3,
		/// 4, 10], then [3, 4, 1, 2].
		/// </summary>
		private void expandAggregatesList(ref List<ushort> listInOut, VisibilityStruct visibilityStruct, bool removeAggregates = false, List<AggregateInfos> listAggInfos = null, ushort levelMin = 0)
		{
			for(int i = 0; i < listInOut.Count;)
			{
				// With levelMin 0 or no level table, every aggregate is expanded; otherwise only
				// aggregates above levelMin are opened and lower ones stay as they are.
				if(listAggInfos == null || levelMin == 0 )
				{
					if(listInOut[i] >= visibilityStruct.visibilityArray.Count)
					{
						int aggrIndex = listInOut[i] - visibilityStruct.visibilityArray.Count;
						if(removeAggregates)
						{
							listInOut[i] = visibilityStruct.aggregates[aggrIndex].Child0;
							listInOut.Add(visibilityStruct.aggregates[aggrIndex].Child1);
						}
						else
						{
							i++;
							listInOut.Add(visibilityStruct.aggregates[aggrIndex].Child0);
							listInOut.Add(visibilityStruct.aggregates[aggrIndex].Child1);
						}
					}
					else
					{
						i++;
					}
				}
				else
				{
					if(listInOut[i] >= visibilityStruct.visibilityArray.Count)
					{
						int aggrIndex = listInOut[i] - visibilityStruct.visibilityArray.Count;
						if(listAggInfos[aggrIndex].level > levelMin)
						{
							if(removeAggregates)
							{
								listInOut[i] = visibilityStruct.aggregates[aggrIndex].Child0;
								listInOut.Add(visibilityStruct.aggregates[aggrIndex].Child1);
							}
							else
							{
								i++;
								listInOut.Add(visibilityStruct.aggregates[aggrIndex].Child0);
								listInOut.Add(visibilityStruct.aggregates[aggrIndex].Child1);
							}
						}
						else
						{
							i++;
						}
					}
					else
					{
						i++;
					}
				}
			}
		}

		/// <summary>
		/// Same expansion over an int list, used where the result is handed out as int indices, as
		/// in VisibleBy_list.
		/// </summary>
		private void expandAggregatesList(ref List<int> listInOut, VisibilityStruct visibilityStruct, bool removeAggregates = false, List<AggregateInfos> listAggInfos = null, ushort levelMin = 0)
		{
			for(int i = 0; i < listInOut.Count; )
			{
				if(listAggInfos == null || levelMin == 0 )
				{
					if(listInOut[i] >= visibilityStruct.visibilityArray.Count)
					{
						int aggrIndex = listInOut[i] - visibilityStruct.visibilityArray.Count;
						if(removeAggregates)
						{
							listInOut[i] = visibilityStruct.aggregates[aggrIndex].Child0;
							listInOut.Add(visibilityStruct.aggregates[aggrIndex].Child1);
						}
						else
						{
							i++;
							listInOut.Add(visibilityStruct.aggregates[aggrIndex].Child0);
							listInOut.Add(visibilityStruct.aggregates[aggrIndex].Child1);
						}
					}
					else
					{
						i++;
					}
				}
				else
				{
					if(listInOut[i] >= visibilityStruct.visibilityArray.Count)
					{
						int aggrIndex = listInOut[i] - visibilityStruct.visibilityArray.Count;
						if(listAggInfos[aggrIndex].level > levelMin)
						{
							if(removeAggregates)
							{
								listInOut[i] = visibilityStruct.aggregates[aggrIndex].Child0;
								listInOut.Add(visibilityStruct.aggregates[aggrIndex].Child1);
							}
							else
							{
								i++;
								listInOut.Add(visibilityStruct.aggregates[aggrIndex].Child0);
								listInOut.Add(visibilityStruct.aggregates[aggrIndex].Child1);
							}
						}
						else
						{
							i++;
						}
					}
					else
					{
						i++;
					}
				}
			}
		}
		
		/// <summary>
		/// Recursively appends the leaf indices of itemIn to listOut, Child0 subtree first. With a
		/// level table, an aggregate at or below levelMin is appended unopened; without one, every
		/// aggregate is opened down to elements.
		/// </summary>
		private void expandItem(ushort itemIn, ref List<ushort> listOut, List<AggregateInfos> listAggInfos = null, int levelMin = 0)
		{
			if(itemIn < visibilityStruct.visibilityArray.Count)
			{
				listOut.Add(itemIn);
			}
			else
			{
				int aggrIndex = itemIn - visibilityStruct.visibilityArray.Count;
				if(listAggInfos != null && listAggInfos[aggrIndex].level <= levelMin)
				{
					listOut.Add(itemIn);
				}
				else
				{
					ushort val0 = visibilityStruct.aggregates[aggrIndex].Child0;
					ushort val1 = visibilityStruct.aggregates[aggrIndex].Child1;

					expandItem(val0, ref listOut, listAggInfos, levelMin);
					expandItem(val1, ref listOut, listAggInfos, levelMin);
				}
			}
		}


		/// <summary>
		/// Counts the entries that two lists would need once their shared items move into one
		/// aggregate, plus a fixed charge for that aggregate. For lists without duplicates,
		/// CostClassic equals 2 × |intersection| + |onlyA| + |onlyB|, so a merge is profitable
		/// exactly when at least costOneAggregate items are shared.
		/// </summary>
		public static int CostAggregated(List<ushort> intersectAB, List<ushort> onlyA, List<ushort> onlyB, int costOneAggregate = 2)
		{
			return intersectAB.Count + onlyA.Count + onlyB.Count + costOneAggregate;
		}

		public static int CostClassic(List<ushort> A, List<ushort> B)
		{
			return A.Count + B.Count;
		}

		/// <summary>
		/// Example: A = {1,2,3} and B = {2,3,4} cost 2 + 1 + 1 + 2 = 6 merged against 3 + 3 = 6
		/// unmerged, and the tie counts as profitable. A = {1,2} and B = {2,3} cost 5 against 4 and
		/// are rejected.
		/// </summary>
		public static bool IsAggregateProfitable(List<ushort> intersectAB, List<ushort> onlyA, List<ushort> onlyB, List<ushort> A, List<ushort> B, int costOneAggregate = 2)
		{
			int costAggregated = CostAggregated(intersectAB, onlyA, onlyB, costOneAggregate);
			int costClassic = CostClassic(A, B);
			return costAggregated <= costClassic;
		}

		/// <summary>
		/// Walks two ascending lists in step to split them into shared items and items in only one
		/// list. Unless sorted is true, it sorts A and B in place, so callers see their lists
		/// reordered. Equal values are paired one to one: a value twice in A and once in B lands
		/// once in the intersection and once in onlyInA. Capacities are taken from the longer list.
		/// </summary>
		public static void intersectLists(List<ushort> A, List<ushort> B, out List<ushort> intersection, out List<ushort> onlyInA, out List<ushort> onlyInB, bool sorted = false)
		{
			int capacity = A.Count >= B.Count ? A.Count : B.Count;
			intersection = new List<ushort>(capacity);
			onlyInA = new List<ushort>(capacity);
			onlyInB = new List<ushort>(capacity);
			if(!sorted)
			{
				A.Sort();
				B.Sort();
			}
			int countA = A.Count;
			int countB = B.Count;
			int iA = 0;
			int iB = 0;
			while(iA < countA && iB < countB)
			{
				int cmp = A[iA].CompareTo(B[iB]);
				if(cmp < 0)
				{
					onlyInA.Add(A[iA]);
					iA++;
				}
				else if(cmp > 0)
				{
					onlyInB.Add(B[iB]);
					iB++;
				}
				else
				{
					intersection.Add(A[iA]);
					iA++;
					iB++;
				}
			}
			while(iA < countA)
			{
				onlyInA.Add(A[iA]);
				iA++;
			}
			while(iB < countB)
			{
				onlyInB.Add(B[iB]);
				iB++;
			}
		}


		/// <summary>
		/// Searches for the best partner of one element i, which sits at position ii in the
		/// count-sorted order, among positions after ii only. Each worker handles the positions jj
		/// with jj % nbThreads == modulo. All workers read the same pairedElements list and write
		/// to one shared ScoreMax.
		/// </summary>
		private class VisibilityPhase1Thread
		{
			private int modulo;
			private int nbThreads;

			private DateTime lastDisplay = DateTime.MinValue;
			
			private List<ushort> sortedScoreIndices;
			private List<bool> pairedElements;
			private VisibilityStruct visibilityStruct;
			private int ii;
			private int i;
			private ScoreMax scoreMax;
			public VisibilityPhase1Thread(int modulo, int nbThreads, VisibilityStruct visibilityStruct, int ii, int i, ScoreMax scoreMax, List<ushort> sortedScoreIndices, List<bool> pairedElements, ComponentLog Log = null)
			{
				this.modulo = modulo;
				this.nbThreads = nbThreads;
				this.sortedScoreIndices = sortedScoreIndices;
				this.pairedElements = pairedElements;
				this.visibilityStruct = visibilityStruct;
				this.ii = ii;
				this.i = i;
				this.scoreMax = scoreMax;
				if(Log != null)
				{
					lastDisplay = DateTime.MinValue;
				}
			}
			
			public void run()
			{
				for (int jj = ii + 1; jj < sortedScoreIndices.Count; jj++  ) 
				{
					if(jj % nbThreads == modulo)
					{
						ushort j = sortedScoreIndices[jj];

						if(!pairedElements[j])
						{
							// A and B are the live lists. The copies are sorted and trimmed so
							// that only element indices, which sort below every aggregate index,
							// take part in the comparison.
							List<ushort> A = visibilityStruct.visibilityArray[i].visibleByIndex;
							List<ushort> B = visibilityStruct.visibilityArray[j].visibleByIndex;
							List<ushort> listA = A.ToList();
							List<ushort> listB = B.ToList();
							listA.Sort();
							// After sorting, aggregate indices sit at the tail, so popping from
							// the end until the last value is below Count removes all of them.
							while(listA.Count > 0 && listA[listA.Count - 1] >= visibilityStruct.visibilityArray.Count) {
								listA.RemoveAt(listA.Count - 1);
							}
							listB.Sort();
							while(listB.Count > 0 && listB[listB.Count - 1] >= visibilityStruct.visibilityArray.Count) {
								listB.RemoveAt(listB.Count - 1);
							}
							List<ushort> onlyInA, onlyInB, intersection;
							intersectLists(listA, listB, out intersection, out onlyInA, out onlyInB);
							
							int scoreCount = intersection.Count;
							
							// The unlocked test skips most losing candidates. It is repeated under
							// the lock because another worker may have raised scoreMax in between.
							// A candidate only counts if the merge is profitable, and on equal
							// scores the one recorded first stays.
							if(scoreCount > scoreMax.scoreMax) {
								lock(scoreMax) {
									if(scoreCount > scoreMax.scoreMax) {
										if(IsAggregateProfitable(intersection, onlyInA, onlyInB, listA, listB))
										{
											scoreMax.scoreMax = scoreCount;
											scoreMax.j_indiceMax = j;
											scoreMax.list_i_orig_max = A;
											// The live list references are stored, not copies;
											// compressGraph_05 copies and expands them after all
											// workers have finished.
											scoreMax.list_j_orig_max = B;
										}
									}
								}
							}
							
						}
					}
				}
			}
		}
		/// <summary>
		/// Counter held by reference, so that a score stored in a dictionary can be incremented
		/// without writing the entry back.
		/// </summary>
		private class ScoreInteger
		{
			public ushort value;
		}
		/// <summary>
		/// Shared result of one phase-1 search, guarded by locking the instance itself. j_indiceMax
		/// stays -1 when no profitable partner is found.
		/// </summary>
		private class ScoreMax
		{
			public int scoreMax;
			public int j_indiceMax;

			public List<ushort> list_i_orig_max;
			public List<ushort> list_j_orig_max;
		}

		/// <summary>
		/// Counts, for one round of phase 2, how many elements list both aggregates of a pair.
		/// Workers split the elements by i % nbThreads and write into one dictionary per lower
		/// aggregate index, locking that dictionary while they write.
		/// </summary>
		private class VisibilityScoringThread
		{
			private int modulo;
			private int nbThreads;
			private List<AggregateInfos> listAggregateInfos;
			private VisibilityStruct visibilityStruct;
			private Dictionary<ushort, ScoreInteger>[] dicoAggregateScore;
			private ComponentLog Log;
			private int presentAggregateLevel;
			private DateTime lastDisplay = DateTime.MinValue;
			private int iteration;
			public VisibilityScoringThread(int modulo, int nbThreads, List<AggregateInfos> listAggregateInfos, VisibilityStruct visibilityStruct, Dictionary<ushort, ScoreInteger>[] dicoAggregateScore_0, int iteration, int presentAggregateLevel, ComponentLog Log = null)
			{
				this.modulo = modulo;
				this.nbThreads = nbThreads;
				this.listAggregateInfos = listAggregateInfos;
				this.visibilityStruct = visibilityStruct;
				this.dicoAggregateScore = dicoAggregateScore_0;
				this.Log = Log;
				this.presentAggregateLevel = presentAggregateLevel;
				this.iteration = iteration;
				if(Log != null)
				{
					this.lastDisplay = DateTime.MinValue;
				}
			}

			public void run()
			{
				// For each element it owns, every pair of entries in the element's list adds one
				// to that pair's score when the later entry is an aggregate of the previous level.
				for (int i = 0; i < visibilityStruct.visibilityArray.Count; i++) 
				{
					if(i % nbThreads == modulo)
					{
						List<ushort> li = visibilityStruct.visibilityArray[i].visibleByIndex;
						for(int j0 = 0; j0 < li.Count; j0++)
						{
							ushort j = li[j0];
							if(j >= visibilityStruct.visibilityArray.Count) // j is aggregated
							{
								int j_index_aggregated = j - visibilityStruct.visibilityArray.Count;
								// Levels start at 1, so this test accepts any aggregate as the
								// first of the pair. The second must come from the previous round,
								// presentAggregateLevel - 1, so each round builds on the
								// aggregates made just before it.
								if(listAggregateInfos[j_index_aggregated].level >= 1)
								{
									for(int i0 = j0 + 1; i0 < li.Count; i0++)
									{
										ushort i_o = li[i0];
										if(i_o >= visibilityStruct.visibilityArray.Count)  // i is aggregated
										{
											int i_index_aggregated = i_o - visibilityStruct.visibilityArray.Count;
											if(listAggregateInfos[i_index_aggregated].level == presentAggregateLevel - 1)
											{
												Aggregate aggregate;
												// The smaller aggregate index becomes Child0, so (a,
												// b) and (b, a) hit the same entry: indices 12 and
												// 15 always count under dicoAggregateScore[12][15].
												if(j_index_aggregated < i_index_aggregated)
												{
													aggregate.Child0 = j;
													aggregate.Child1 = i_o;
												}
												else
												{
													aggregate.Child0 = i_o;
													aggregate.Child1 = j;
												}
												lock(dicoAggregateScore[aggregate.Child0]) {
													ScoreInteger scoreValue;
													if(dicoAggregateScore[aggregate.Child0].TryGetValue(aggregate.Child1, out scoreValue))
													{
														scoreValue.value++;
													}
													else
													{
														scoreValue = new ScoreInteger();
														scoreValue.value = 1;
														dicoAggregateScore[aggregate.Child0][aggregate.Child1] = scoreValue;
													}
												}
											}
										}
									}
								}
							}
							if(Log != null && modulo == 0) 
							{
								TimeSpan measure = lastDisplay - DateTime.Now;
								measure = measure.Duration();
								if(measure.TotalSeconds > 1.0)
								{
									float percent = ((float)i / (float)visibilityStruct.visibilityArray.Count);
									lastDisplay = DateTime.Now;
								}
							}
						}
					}
				}
			}
		}

		// Generation of first visibility structure
		private class VisibilityGenerationThread
		{
			private int modulo;
			private int nbThreads;
			private GridInfo gridInfo;
			private NavMeshComponent navMeshComp;
			private float characterHeight;
			private float heightStandUp;
			private float heightCrouch;
			public List<VisibilityElement> list = new List<VisibilityElement>();

			public VisibilityGenerationThread(int modulo, int nbThreads, GridInfo gridInfo, NavMeshComponent navMeshComp, float characterHeight, float heightCrouch, float heightStandUp)
			{
				this.modulo = modulo;
				this.gridInfo = gridInfo;
				this.navMeshComp = navMeshComp;
				this.characterHeight = characterHeight;
				this.nbThreads = nbThreads;
				this.heightCrouch = heightCrouch;
				this.heightStandUp = heightStandUp;
			}

			/// <summary>
			/// Walks X by step.X, Y by characterHeight and Z by step.Z, from min to max inclusive.
			/// Counter i advances for every lattice cell, including the ones other workers take, so
			/// all workers agree on the modulo split. GetHeight is called with -characterHeight;
			/// only a result at or above 0 is taken as a floor, which then lies that distance below
			/// p.
			/// </summary>
			public void run()
			{
				int i = 0;
				Vector3 p;
				for (p.X = gridInfo.min.X; p.X <= gridInfo.max.X; p.X += gridInfo.step.X)
				{
					for (p.Y = gridInfo.min.Y; p.Y <= gridInfo.max.Y; p.Y += characterHeight)
					{
						for (p.Z = gridInfo.min.Z; p.Z <= gridInfo.max.Z; p.Z += gridInfo.step.Z)
						{
							if (i % nbThreads == modulo)
							{
								float height = navMeshComp.GetHeight(p, -characterHeight);

								if (height >= 0.0f)
								{

									Vector3 floorPosition = p + Vector3.Down * height;
									{
										VisibilityElement element = new VisibilityElement();
										element.position = floorPosition + Vector3.Up * heightCrouch;
										// The crouch point is added first and the stand-up point
										// right after, so within each worker list crouch points
										// sit at even offsets with their stand-up point next.
										list.Add(element);
										element = new VisibilityElement();
										element.position = floorPosition + Vector3.Up * heightStandUp;
										list.Add(element);
									}
								}
							}
							i++;
						}
					}
				}
			}
		}

		/// <summary>
		/// One sample point. After generation, visibleByIndex holds the element itself and every
		/// element it can see; after compression, some of those entries are replaced by aggregate
		/// indices. expandedSize is the leaf count after full expansion, filled at bake time and
		/// used as a list capacity by VisibleBy_list.
		/// </summary>
		public class VisibilityElement
		{
			public Vector3 position;
			public ushort expandedSize;
			public List<ushort> visibleByIndex = new List<ushort>();
		}

		/// <summary>
		/// Fills the visibility lists by raycasting. Each worker owns the elements with i %
		/// nbThreads == modulo and tests them only against higher indices, adding each hit to both
		/// lists, so every unordered pair is tested once.
		/// </summary>
		private class VisibilityComputationThread
		{

			private int modulo;
			private int nbThreads;
			private List<VisibilityElement> visibilityArray;
			private Stopwatch watch;
			private DateTime lastDisplay = DateTime.MinValue;
			private World world;
			private ComponentLog Log;
			public VisibilityComputationThread(int modulo, int nbThreads, List<VisibilityElement> visibilityArray, ComponentLog Log, World world)
			{
				this.modulo = modulo;
				this.visibilityArray = visibilityArray;
				this.Log = Log;
				watch = new Stopwatch();
				this.world = world;
				this.nbThreads = nbThreads;
				if(Log != null)
				{
					lastDisplay = DateTime.MinValue;
				}
			}

			public void run()
			{
				ICollisionHandler PhysicsManager = world.Physics;
				// Called on the worker's own thread before any raycast is made.
				PhysicsComponent.ThreadInit();

				for(int i = 0; i < visibilityArray.Count; i++)
				{
					if(i % nbThreads == modulo)
					{
						VisibilityElement visElmtI = visibilityArray[i];
						// The lock is needed even for the worker's own element, because other
						// workers append to this list when they see it from a lower index.
						lock(visElmtI.visibleByIndex) {
							visibilityArray[i].visibleByIndex.Add((ushort)i);
						}
						if(this.Log != null) 
						{
							watch.Reset();
							watch.Start();
						}
						int totScore = 0;
						for(int j = i + 1; j < visibilityArray.Count; j++)
						{
							VisibilityElement visElmtJ = visibilityArray[j];
							if(visElmtI == visElmtJ) 
							{
								continue;
							}
							if(CanSee(visElmtI.position, visElmtJ.position, PhysicsManager))
							{
								lock(visibilityArray[i].visibleByIndex) 
								{
									visibilityArray[i].visibleByIndex.Add((ushort)j);
								}
								totScore++;
								// Element j belongs to another worker, so its list is written
								// under its lock. Adding the hit to both lists means that whenever
								// i appears in j's list, j also appears in i's list.
								lock(visibilityArray[j].visibleByIndex) 
								{
									visibilityArray[j].visibleByIndex.Add((ushort)i);
								}
							}
							totScore++;
						}
						if(this.Log != null) 
						{
							watch.Stop();
							TimeSpan measure = lastDisplay - DateTime.Now;
							measure = measure.Duration();
							if(measure.TotalSeconds > 1.0)
							{
								lastDisplay = DateTime.Now;
							}
						}
					}
				}
				if(this.Log != null) 
				{
					watch.Stop();
				}
			}
		}

		/// <summary>
		/// Counts, per spot, how many targets see it; used by FindSpotsToLookAt.
		/// </summary>
		private struct IndexScore
		{
			public int index;
			public int score;
		}

		public void VisibleSpotsAround_Spherical(Vector3 inputPosition, out List<Vector3> outputPositions, float distanceMax)
		{
			outputPositions = new List<Vector3>();
			List<int> indices;
            VisibleSpotsAround_Spherical(inputPosition, out indices, distanceMax);
            foreach (int i in indices)
            {
                Vector3 elmt = visibilityStruct.visibilityArray[i].position;
                outputPositions.Add(elmt);
            }

        }

		public void VisibleSpotsAround_Cylinder(Vector3 inputPosition, out List<Vector3> outputPositions, float radiusMax, float heightMax)
		{
			outputPositions = new List<Vector3>();
			List<int> indices;
			VisibleSpotsAround_Cylinder(inputPosition, out indices, radiusMax, heightMax);
			foreach(int i in indices) {
				Vector3 elmt = visibilityStruct.visibilityArray[i].position;
				outputPositions.Add(elmt);
			}
		}

        /// <summary>
        /// Starts from the visible list of the point nearest inputPosition and keeps the entries
        /// within distanceMax in 3D, comparing squared distances with &lt;=. The nearest point
        /// itself is included when it is in range, because each list contains its own index.
        /// </summary>
        public void VisibleSpotsAround_Spherical(Vector3 inputPosition, out List<int> outputPositions, float distanceMax)
        {
			float distMaxSquare = distanceMax * distanceMax;
			List<int> list;
			VisibleBy(inputPosition, out list, false);
			outputPositions = new List<int>(list.Count);
			foreach(int i in list) {
				if(visibilityStruct.visibilityArray[i].position.DistanceSq(inputPosition) <= distMaxSquare)
				{
					outputPositions.Add(i);
				}
			}
		}

		/// <summary>
		/// Same starting list, but it keeps entries whose height difference is strictly below
		/// heightMax and whose horizontal distance is at most radiusMax. Y is zeroed on both sides
		/// before the squared distance is taken.
		/// </summary>
		public void VisibleSpotsAround_Cylinder(Vector3 inputPosition, out List<int> outputPositions, float radiusMax, float heightMax)
		{
			Vector3 inputPosWithoutY = inputPosition;
			inputPosWithoutY.Y = 0;
			Vector3 spotPosWithoutY;
			float distMaxSquare = radiusMax * radiusMax;
			
			List<int> list;
			VisibleBy(inputPosition, out list, false);
			outputPositions = new List<int>(list.Count);
			foreach(int i in list) {
				spotPosWithoutY = visibilityStruct.visibilityArray[i].position;
				if(GameMath.Abs(spotPosWithoutY.Y - inputPosition.Y) < heightMax)
				{
					spotPosWithoutY.Y = 0;
					if(spotPosWithoutY.DistanceSq(inputPosWithoutY) <= distMaxSquare)
					{
						outputPositions.Add(i);
					}
				}
			}
		}

		/// <summary>
		/// Geometric scan that ignores visibility. evenIndicesOnly steps by 2, so only crouch
		/// points are tested. A negative cylinderHeight disables the vertical test; otherwise Y
		/// must lie in [base, base + height], both ends included.
		/// </summary>
		public void AllSpotsInCylinder(Vector3 cylinderBasisCenter, float cylinderRadius, float cylinderHeight, bool evenIndicesOnly, out List<int> outputIndices)
		{
			int incr = evenIndicesOnly ? 2 : 1;
			outputIndices = new List<int>();
			float cylinderRadiusSq = cylinderRadius * cylinderRadius;
			for(int i = 0; i < visibilityStruct.visibilityArray.Count; i += incr)
			{
				Vector3 spotPos = visibilityStruct.visibilityArray[i].position;
				if(cylinderHeight < 0 || (spotPos.Y >= cylinderBasisCenter.Y && spotPos.Y <= (cylinderBasisCenter.Y + cylinderHeight)))
				{
					float deltaX = spotPos.X - cylinderBasisCenter.X;
					float deltaZ = spotPos.Z - cylinderBasisCenter.Z;
					if((deltaX * deltaX + deltaZ * deltaZ) <= cylinderRadiusSq)
					{
						outputIndices.Add(i);
					}
				}
			}
		}

		public void AllSpotsInCylinder(Vector3 cylinderBasisCenter, float cylinderRadius, float cylinderHeight, bool evenIndicesOnly, out List<Vector3> outputPositions)
		{
			List<int> outputIndices;
			AllSpotsInCylinder(cylinderBasisCenter, cylinderRadius, cylinderHeight, evenIndicesOnly, out outputIndices);
			outputPositions = new List<Vector3>(outputIndices.Count);
			foreach(int i in outputIndices) {
				Vector3 elmt = visibilityStruct.visibilityArray[i].position;
				outputPositions.Add(elmt);
			}
		}

		public void VisibleBy(Vector3 request, out List<Vector3> positions, bool bShowDebug = false)
		{
			Vector3 spotPosition;
			VisibleBy(request, out positions, out spotPosition, bShowDebug);
		}

		/// <summary>
		/// Position form of VisibleBy_list; the positions keep the order of the index list.
		/// </summary>
		public void VisibleBy(Vector3 request, out List<Vector3> positions, out Vector3 spotPosition, bool bShowDebug = false)
		{
			List<int> outputIndices;
			VisibleBy_list(request, out outputIndices, out spotPosition, bShowDebug);
			positions = new List<Vector3>(outputIndices.Count);
			foreach( int i in outputIndices) {
				Vector3 elmt = PositionFromIndex(i);
				positions.Add(elmt);
			}
		}

		public void VisibleBy(Vector3 request, out HashSet<Vector3> positions, out Vector3 spotPosition, bool bShowDebug = false)
		{
			HashSet<int> outputIndices;
			VisibleBy(request, out outputIndices, out spotPosition, bShowDebug);
			positions = new HashSet<Vector3>();
			foreach( int i in outputIndices) {
				Vector3 elmt = PositionFromIndex(i);
				positions.Add(elmt);
			}
		}
		
		/// <summary>
		/// Finds the graph point in the request's bucket that is nearest to the request in 3D. When
		/// that point is farther away horizontally than the threshold, or the bucket does not
		/// exist, it falls back to the neighbour search and returns false with index -1 if that
		/// finds nothing. With step 3, a request 2.5 units sideways from every point in its bucket
		/// (6.25 &gt; 4.5) takes the fallback.
		/// </summary>
		public bool IndexFromPosition(Vector3 request, out int index)
		{
			ReqDictKey key;
			bool bReturnValue = false;

			if(ShowDebug)
			{ //we initialize it here but not at the begining because some time we don't mind to have the previous debug lists
				listLines_begin.Clear();
				listLines_end.Clear();
				listLines_color.Clear();
			}
			index = -1;

			GenerateKey(request, out key);
			ReqDictValue value;
			if(requestDictionary.TryGetValue(key, out value))
			{
				int shortest_idx = -1;
				float shortestDistance = float.MaxValue;
				{
					float distance;
					for(int i = 0; i < value.shortListIndices.Count; i++)
					{
						int idx = value.shortListIndices[i];
						distance = visibilityStruct.visibilityArray[idx].position.DistanceSq(request);
						if(distance < shortestDistance)
						{
							shortestDistance = distance;
							shortest_idx = idx;
						}

						if(ShowDebug)
						{
							listLines_begin.Add(request);
							listLines_end.Add(visibilityStruct.visibilityArray[idx].position);
							listLines_color.Add(Color.Blue);
						}
					}
				}

				// Every stored bucket holds at least one index, so shortest_idx is set before this
				// line reads it.
				if(request.Distance2DSq(visibilityStruct.visibilityArray[shortest_idx].position) > dist2D_SQ_threshold)
				{
					shortest_idx = findExtendedBestIndex(request);
					bReturnValue = shortest_idx >= 0;
				}
				else
				{
					bReturnValue = true;
				}
				index = shortest_idx;
			}
			else
			{
				index = findExtendedBestIndex(request);
				bReturnValue = index >= 0;
			}
			return bReturnValue;
		}

		/// <summary>
		/// Snaps to a point the same way as IndexFromPosition, then expands that point's list fully
		/// into a set. spotPosition is the point actually used; when neither the bucket nor the
		/// neighbour search finds one, it is zero and the set is empty.
		/// </summary>
		public void VisibleBy(Vector3 request, out HashSet<int> positions, out Vector3 spotPosition, bool bShowDebug = false)
		{
			spotPosition = Vector3.Zero;
			ReqDictKey key;
			GenerateKey(request, out key);
			ReqDictValue value;
			if(requestDictionary.TryGetValue(key, out value))
			{
				int shortest_idx = -1;
				float shortestDistance = float.MaxValue;
				{
					float distance;
					int i, idx;
					for(i = 0; i < value.shortListIndices.Count; i++)
					{
						idx = value.shortListIndices[i];
						distance = visibilityStruct.visibilityArray[idx].position.DistanceSq(request);
						// With bShowDebug, a white line is queued from each candidate to the
						// request; the lines add to the lists without clearing them.
						if(bShowDebug)
						{
							listLines_begin.Add(visibilityStruct.visibilityArray[idx].position);
							listLines_end.Add(request);
							listLines_color.Add(Color.White);	
						}

						if(distance < shortestDistance)
						{
							shortestDistance = distance;
							shortest_idx = idx;
						}
					}
				}

				if(request.Distance2DSq(visibilityStruct.visibilityArray[shortest_idx].position) > dist2D_SQ_threshold)
				{
					visibleByExtended(request, out positions, ref spotPosition, bShowDebug);
				}
				else
				{
					positions = new HashSet<int>();
					List<ushort> prelPositions = visibilityStruct.visibilityArray[shortest_idx].visibleByIndex.ToList();
					expandAggregatesList(ref prelPositions, visibilityStruct, true);
					
					spotPosition = visibilityStruct.visibilityArray[shortest_idx].position;
					{
						int count = prelPositions.Count;
						for(int i = 0; i < count; i++)
						{
							int idx = prelPositions[i];
							positions.Add(idx);
						}
					}
				}
			}
			else
			{
				visibleByExtended(request, out positions, ref spotPosition, bShowDebug);
			}
		}


		/// <summary>
		/// List form of the same lookup. The chosen point's stored list is copied into an int list
		/// sized by expandedSize and expanded in place, so the stored compressed list is unchanged.
		/// Indices come out in expansion order, not sorted.
		/// </summary>
		public void VisibleBy_list(Vector3 request, out List<int> positions, out Vector3 spotPosition, bool bShowDebug = false)
		{
			spotPosition = Vector3.Zero;
			ReqDictKey key;
			GenerateKey(request, out key);
			ReqDictValue value;
			if(requestDictionary.TryGetValue(key, out value))
			{
				int shortest_idx = -1;
				float shortestDistance = float.MaxValue;
				{
					float distance;
					for(int i = 0; i < value.shortListIndices.Count; i++)
					{
						int idx = value.shortListIndices[i];
						distance = visibilityStruct.visibilityArray[idx].position.DistanceSq(request);
						if(bShowDebug)
						{
							listLines_begin.Add(visibilityStruct.visibilityArray[idx].position);
							listLines_end.Add(request);
							listLines_color.Add(Color.White);	
						}
						
						if(distance < shortestDistance)
						{
							shortestDistance = distance;
							shortest_idx = idx;
						}
					}
				}
				
				if(request.Distance2DSq(visibilityStruct.visibilityArray[shortest_idx].position) > dist2D_SQ_threshold)
				{
					VisibleByExtended(request, out positions, out spotPosition, bShowDebug);
				}
				else
				{
					// expandedSize only sets the list capacity, so a stale or zero value changes
					// the allocation, not the result.
					int cnt = visibilityStruct.visibilityArray[shortest_idx].expandedSize;
					positions = new List<int>(cnt);
					List<ushort> prelPositions = visibilityStruct.visibilityArray[shortest_idx].visibleByIndex;
					for(int i = 0, z = prelPositions.Count; i < z; i++)
					{
						positions.Add(prelPositions[i]);
					}
					expandAggregatesList(ref positions, visibilityStruct, true);

					spotPosition = visibilityStruct.visibilityArray[shortest_idx].position;
				}
			}
			else
			{
				VisibleByExtended(request, out positions, out spotPosition, bShowDebug);
			}
		}

		/// <summary>
		/// Wraps the public neighbour-search query into a set; on a miss the set is empty.
		/// </summary>
		private void visibleByExtended(Vector3 request, out HashSet<int> positions, ref Vector3 spotPosition, bool bShowDebug)
		{
			List<int> outPositions = null;
			VisibleByExtended(request, out outPositions, out spotPosition, bShowDebug);
			positions = new HashSet<int>();
			if(outPositions != null && outPositions.Count > 0)
			{
				foreach(var p in outPositions )
				{
					positions.Add(p);
				}
				
			}
		}

		/// <summary>
		/// Rewrites every odd, stand-up key to its crouch key with value true, so key 7 becomes key
		/// 6. The keys are copied first so the dictionary can change during the loop. An existing
		/// crouch entry is overwritten with true.
		/// </summary>
		public void ProjectStandUpToCrouch(Dictionary<int, bool> positions_dico)
		{
			foreach(int i in positions_dico.Keys.ToList()) {
				if(IsStandUpIndex(i)) {
					int crouchIdx = LowCoverIdxFromHighCoverIdx(i);
					positions_dico[crouchIdx] = true;
					positions_dico.Remove(i);
				}
			}
		}
		
		public void VisibleBy(Vector3 request, out List<int> positions, out Vector3 spotPosition, bool bShowDebug = false)
		{
			VisibleBy_list(request, out positions, out spotPosition, bShowDebug);
		}

		public void VisibleBy(Vector3 request, out List<int> positions, bool bShowDebug = false)
		{
			Vector3 spotPosition;
			VisibleBy_list(request, out positions, out spotPosition, bShowDebug);
		}

		/// <summary>
		/// Skips the exact-bucket shortcut and always uses the neighbour search, then expands the
		/// chosen point's list fully. With bShowDebug, an orange line links the chosen point to the
		/// request.
		/// </summary>
		public void VisibleByExtended(Vector3 request, out List<int> positions, out Vector3 spotPosition, bool bShowDebug = false)
		{
			int shortest_idx = findExtendedBestIndex(request);
			if(shortest_idx >= 0)
			{

				if(bShowDebug)
				{
					listLines_begin.Add(visibilityStruct.visibilityArray[shortest_idx].position);
					listLines_end.Add(request);
					listLines_color.Add(Color.Orange);
				}
				List<ushort> prelPositions = visibilityStruct.visibilityArray[shortest_idx].visibleByIndex.ToList();
				expandAggregatesList(ref prelPositions, visibilityStruct, true);

				spotPosition = visibilityStruct.visibilityArray[shortest_idx].position;

				positions = new List<int>(prelPositions.Count);
				for(int i = 0; i < prelPositions.Count; i++)
				{
					positions.Add(prelPositions[i]);
				}
			}
			else
			{
				spotPosition = Vector3.Zero;
				positions = new List<int>();
			}
		}

		/// <summary>
		/// Probes 17 offsets around request: its own cell, half-step and full-step shifts along X
		/// and along Z, and the four diagonals at each of those distances. Each probe becomes a
		/// bucket key, but candidates are compared by 3D squared distance to the request itself,
		/// not to the shifted probe. A half-step probe can round into the same cell as another
		/// probe, so a bucket may be scanned twice without changing the minimum. Returns -1 when no
		/// probed bucket exists.
		/// </summary>
		private int findExtendedBestIndex(Vector3 request)
		{
			bool consoleDebug = this.ShowDebug;

			Vector3[] posVectors = new Vector3[]{
				new Vector3(+0.0f, 0, +0.0f),
				new Vector3(-gridInfo.step.X * 0.5f, 0, +0.0f),
				new Vector3(+gridInfo.step.X * 0.5f, 0, +0.0f),
				new Vector3(+0.0f, 0, -gridInfo.step.Z * 0.5f),
				new Vector3(+0.0f, 0, +gridInfo.step.Z * 0.5f),
				new Vector3(-gridInfo.step.X * 0.5f, 0, -gridInfo.step.Z * 0.5f),
				new Vector3(-gridInfo.step.X * 0.5f, 0, +gridInfo.step.Z * 0.5f),
				new Vector3(+gridInfo.step.X * 0.5f, 0, -gridInfo.step.Z * 0.5f),
				new Vector3(+gridInfo.step.X * 0.5f, 0, +gridInfo.step.Z * 0.5f),
				new Vector3(-gridInfo.step.X * 1.0f, 0, +0.0f),
				new Vector3(+gridInfo.step.X * 1.0f, 0, +0.0f),
				new Vector3(+0.0f, 0, -gridInfo.step.Z * 1.0f),
				new Vector3(+0.0f, 0, +gridInfo.step.Z * 1.0f),
				new Vector3(-gridInfo.step.X * 1.0f, 0, -gridInfo.step.Z * 1.0f),
				new Vector3(-gridInfo.step.X * 1.0f, 0, +gridInfo.step.Z * 1.0f),
				new Vector3(+gridInfo.step.X * 1.0f, 0, -gridInfo.step.Z * 1.0f),
				new Vector3(+gridInfo.step.X * 1.0f, 0, +gridInfo.step.Z * 1.0f),
			};

			ReqDictKey key;
			ReqDictValue value;
			int shortest_idx = -1;
			float shortestDistance = float.MaxValue;
			for(int j = 0; j < posVectors.Length; j++)
			{
				GenerateKey(request + posVectors[j], out key);
				if(requestDictionary.TryGetValue(key, out value))
				{
					{
						float distance;
						for(int i = 0; i < value.shortListIndices.Count; i++)
						{
							int idx = value.shortListIndices[i];
							distance = visibilityStruct.visibilityArray[idx].position.DistanceSq(request);
							if(distance < shortestDistance)
							{
								shortestDistance = distance;
								shortest_idx = idx;
							}
						}
					}
				}
			}
			return shortest_idx;
		}

		public void VisibleByExtended(Vector3 request, out List<Vector3> positions, out Vector3 spotPosition, bool bShowDebug = false)
		{
			List<int> outputIndices;
			VisibleByExtended(request, out outputIndices, out spotPosition, bShowDebug);
			positions = new List<Vector3>(outputIndices.Count);
			foreach( int i in outputIndices) {
				Vector3 elmt = PositionFromIndex(i);
				positions.Add(elmt);
			}
		}

		
		private class ScoreElement
		{
			public int score = -1;
		}



		/// <summary>
		/// Bucket of the last position drawn, so the redraw only runs when myPosition moves into
		/// another cell. It starts null, and a real key never equals null.
		/// </summary>
		ReqDictKey showCompleteGraph_lastKey;
		/// <summary>
		/// Rebuilds the debug picture: a red box at myPosition, an orange box at the point actually
		/// used, magenta boxes at the points it sees and green boxes at all the others. Visibility
		/// is matched by position through the HashSet of positions.
		/// </summary>
		public void ShowCompleteGraph(Vector3 myPosition)
		{
			Vector3 spotPosition;
			ReqDictKey key;
			GenerateKey(myPosition, out key);
			if(key != showCompleteGraph_lastKey)
			{
				showCompleteGraph_lastKey = key;
				listAABB_pos.Clear();
				listAABB_size.Clear();
				listAABB_color.Clear();
				listLines_begin.Clear();
				listLines_end.Clear();
				listLines_color.Clear();
				HashSet<Vector3> visibilityList;
				VisibleBy(myPosition, out visibilityList, out spotPosition, true);
				if(visibilityList == null)
				{
					return;
				}
				listAABB_pos.Add(myPosition);
				listAABB_size.Add(0.5f);
				listAABB_color.Add(Color.Red);

				listAABB_pos.Add(spotPosition);
				listAABB_size.Add(0.5f);
				listAABB_color.Add(Color.Orange);
				for(int i = 0; i < visibilityStruct.visibilityArray.Count; i++)
				{
					Vector3 rockPos = visibilityStruct.visibilityArray[i].position;
					if(!visibilityList.Contains(rockPos))
					{
						listAABB_pos.Add(rockPos);
						listAABB_size.Add(0.4f);
						listAABB_color.Add(Color.Green);
					}
					else
					{
						listAABB_pos.Add(rockPos);
						listAABB_size.Add(0.4f);
						listAABB_color.Add(Color.Magenta);
					}
				}
			}
		}
		
		#region Requests
	
		// Generate a dictionary with every visibility point mapped to their position
		// so that answering visibility requests can be done extremely fast
		
		public Dictionary<ReqDictKey, ReqDictValue> requestDictionary = new Dictionary<ReqDictKey, ReqDictValue>();
		
		/// <summary>
		/// Indices of all graph points whose position falls in one bucket, in the order in which
		/// indexVisibilityList met them.
		/// </summary>
		public class ReqDictValue
		{
			public List<int> shortListIndices;
			public ReqDictValue()
			{
				shortListIndices = new List<int>();
			}
		}
		
		/// <summary>
		/// Bucket coordinate with value equality, so two keys created separately for the same cell
		/// match in the dictionary. GenerateKey always writes y as 0.
		/// </summary>
		public class ReqDictKey
		{
			public int x;
			public int y;
			public int z;
			
			public override int GetHashCode()
			{
				// Hash values can't have big holes in space or the dictionary will turn into an array
				// This hash value shouldn't lead to big holes
				unchecked
				{
					var hash = 23;
					hash = hash * 17 + x.GetHashCode();
					hash = hash * 17 + y.GetHashCode();
					hash = hash * 17 + z.GetHashCode();
					return hash;
				}
			}
			
			public override bool Equals(object obj)
			{
				// Equals(object) defers to the == operator, so dictionary lookups and == always
				// agree.
				return (obj is ReqDictKey && this == (ReqDictKey)obj);
			}
			
			public bool Equals(ReqDictKey key)
			{
				return key != null && x == key.x && y == key.y && z == key.z;
			}
			public static bool operator ==(ReqDictKey a, ReqDictKey b)
			{
				// The reference check comes first and covers two nulls; a single null is never
				// equal to a key.
				if(ReferenceEquals(a, b))
					return true;
				if(ReferenceEquals(a, null) || ReferenceEquals(b, null))
					return false;
				return (a.x == b.x && a.y == b.y && a.z == b.z);
			}
			public static bool operator !=(ReqDictKey x, ReqDictKey y)
			{
				return !(x == y);
			}
		}
		
		/// <summary>
		/// Rounds to the nearest cell, relative to the grid min. With min.X 0 and step 3, X = 4.4
		/// gives (4.4/3)+0.5 = 1.97, so key 1. The sign test looks at the offset from min. y is
		/// always 0, so keys ignore height.
		/// </summary>
		public void GenerateKey(Vector3 v, out ReqDictKey key)
		{
			key = new ReqDictKey();
			// For an offset below min, subtracting 0.5 before the cast, which truncates toward
			// zero, rounds away from zero too: offset -4.4 with step 3 gives -1.47 - 0.5 = -1.97,
			// so key -1.
			if(v.X - gridInfo.min.X > 0)
				key.x = (int) ((v.X - gridInfo.min.X) / gridInfo.step.X + 0.5f);
			else
				key.x = (int) ((v.X - gridInfo.min.X) / gridInfo.step.X - 0.5f);
			
			key.y = 0;
			
			if(v.Z - gridInfo.min.Z > 0)
				key.z = (int) ((v.Z - gridInfo.min.Z) / gridInfo.step.Z + 0.5f);
			else
				key.z = (int) ((v.Z - gridInfo.min.Z) / gridInfo.step.Z - 0.5f);
		}
		
		#endregion Requests

		/// <summary>
		/// Lazily yields 0, 2, 4 and so on below Count, reading Count again at each step;
		/// StandUpIndices does the same from 1.
		/// </summary>
		public IEnumerable<int> CrouchIndices
		{
			get
			{
				for(int i = 0; i < Count; i += 2)
				{
					yield return i;
				}
			}
		}

		public IEnumerable<int> StandUpIndices
		{
			get
			{
				for(int i = 1; i < Count; i += 2)
				{
					yield return i;
				}
			}
		}

		public bool IsCrouchIndex(int index)
		{
			return (index % 2) == 0;
		}
		public bool IsStandUpIndex(int index)
		{
			return (index % 2) != 0;
		}

		/// <summary>
		/// Low cover and high cover are other names for crouch and stand-up; the crouch index is
		/// the stand-up index minus one, so 7 gives 6.
		/// </summary>
		public int LowCoverIdxFromHighCoverIdx(int highCoverIndex)
		{
			return CrouchIdxFromStandUpIdx(highCoverIndex);
		}
		public int HighCoverIdxFromLowCoverIdx(int lowCoverIndex)
		{
			return StandUpIdxFromCrouchIdx(lowCoverIndex);
		}
		public int CrouchIdxFromStandUpIdx(int standUpIndex)
		{
			return standUpIndex - 1;
		}

		public int StandUpIdxFromCrouchIdx(int crouchIndex)
		{
			return crouchIndex + 1;
		}

		// Start of FIND COVER related methods

		public bool FindLowCovers(List<Vector3> huntersPositions, out List<int> lowCoverIndices)
		{
			// Takes the union of every hunter's visible set, then reports as low cover each pair
			// whose stand-up point is seen while its crouch point is not. With no hunters or an
			// empty union, the result is empty and false is returned. The loop bound stops before
			// a trailing unpaired element.
			HashSet<int> areVisible = new HashSet<int>();
			lowCoverIndices = new List<int>();
			foreach(Vector3 huntPos in huntersPositions)
			{
				List<int> list;
				this.VisibleBy(huntPos, out list);
				for(int i = 0; i < list.Count; ++i)
					areVisible.Add(list[i]);
			}

			if(areVisible.Count > 0)
			{
				int crouchIdx, standUpIdx;
				for(int i = 0; i < visibilityStruct.visibilityArray.Count - 1; i += 2)
				{
					crouchIdx = i;
					standUpIdx = i + 1;
					if(!areVisible.Contains(crouchIdx) && areVisible.Contains(standUpIdx))
					{
						lowCoverIndices.Add(crouchIdx);
					}
				}
			}

			return lowCoverIndices.Count > 0;
		}

		/// <summary>
		/// Position form of the query. When hiddenSpots is not null, the results are appended to
		/// it. Sorting builds a new list, ordered by squared distance to myPosition, and assigns it
		/// back, so the caller's variable ends up on a new list.
		/// </summary>
		public bool FindHiddenSpots(Vector3 myPosition, List<Vector3> huntersPositions, ref List<Vector3> hiddenSpots, bool bSort)
		{
			List<int> hiddenSpots_indices = new List<int>();
			bool bSuccess = FindHiddenSpots(myPosition, huntersPositions, out hiddenSpots_indices);
			if(bSuccess)
			{
				if(hiddenSpots == null)
				{
					hiddenSpots = new List<Vector3>(hiddenSpots_indices.Count);
				}
				for(int i = 0; i < hiddenSpots_indices.Count; i++) {
					Vector3 elmt = PositionFromIndex(hiddenSpots_indices[i]);
					hiddenSpots.Add(elmt);
				}
				if(bSort)
				{
					hiddenSpots = (from c in hiddenSpots orderby c.DistanceSq(myPosition) select c).ToList();
				}
			}
			return bSuccess;
		}

		/// <summary>
		/// For each pair whose crouch point no hunter sees, the crouch index is returned when the
		/// stand-up point is seen, and the stand-up index otherwise. Pairs with a visible crouch
		/// point are skipped. An empty union, such as when there are no hunters, returns false with
		/// no spots.
		/// </summary>
		public bool FindHiddenSpots(Vector3 myPosition, List<Vector3> huntersPositions, out List<int> hiddenSpots)
		{
			HashSet<int> areVisible = new HashSet<int>();
			hiddenSpots = new List<int>();
			foreach(Vector3 huntPos in huntersPositions)
			{
				List<int> list;
				this.VisibleBy(huntPos, out list);
				for(int i = 0; i < list.Count; ++i)
					areVisible.Add(list[i]);
			}

			if(areVisible.Count > 0)
			{
				int crouchIdx, standUpIdx;
				for(int i = 0; i < visibilityStruct.visibilityArray.Count - 1; i += 2)
				{
					crouchIdx = i;
					standUpIdx = i + 1;
					if(!areVisible.Contains(crouchIdx))
					{
						if(areVisible.Contains(standUpIdx)) // crouchIsHidden
						{
							hiddenSpots.Add(crouchIdx);
						}
						else
						{
							hiddenSpots.Add(standUpIdx);
						}
					}
				}
			}

			return hiddenSpots.Count > 0;
		}

		// ----------------- findSpotsToLookAt -----------------

		public static bool CanSee(Vector3 v1, Vector3 v2, ICollisionHandler physics)
		{
			// Two points see each other when the segment between them hits nothing in the static
			// collision mask; only static collision is tested.
			Line3 line_between;
			line_between.Start = v1;
			line_between.End = v2;
			return !physics.CollideAnyWithLine(line_between, CollisionMask.Static);
		}

		/// <summary>
		/// Find all the spots seeing all the positions on targetPositions.
		/// 
		/// e.g. : targetPositions.count = 3
		/// If spot A can see target positions 0 and 1
		/// And spot B can see target positions 1 and 2
		/// Only target position 1 is visible by both, we then include only spot 1
		/// </summary>
		public bool FindSpotsToLookAt(List<Vector3> targetsPositions, ref List<Vector3> outputSpots, bool bSort, Vector3 myPosition_forSorting)
		{
			// For each target, it takes every point in the target's bucket, not just the nearest
			// one, and merges their expanded lists; seenByTarget gives each target one vote per
			// spot. A spot is kept only when its votes equal the number of targets, so with 3
			// targets a spot must appear in all three merged lists. A target with no bucket adds
			// no votes and then no spot reaches the count; an empty target list also gives no
			// result.
			ReqDictKey key;
			ReqDictValue value;

			Dictionary<int, IndexScore> candidateSpots = new Dictionary<int, IndexScore>();

			foreach(Vector3 targetPos in targetsPositions)
			{
				HashSet<int> seenByTarget = new HashSet<int>();
				GenerateKey(targetPos, out key);
				if(requestDictionary.TryGetValue(key, out value))
				{
					foreach(int i in value.shortListIndices)
					{
						List<ushort> indices = visibilityStruct.visibilityArray[i].visibleByIndex.ToList();
						expandAggregatesList(ref indices, visibilityStruct, true);
						foreach(ushort j in indices)
						{
							if(!seenByTarget.Add(j))
								continue;
							IndexScore indexScore;
							if(candidateSpots.TryGetValue(j, out indexScore))
							{
								indexScore.score++;
								candidateSpots[j] = indexScore;
							}
							else
							{
								indexScore = new IndexScore();
								indexScore.index = j;
								indexScore.score = 1;
								candidateSpots[j] = indexScore;
							}
						}
					}
				}
			}

			// Compute intersection of all candidate spots
			List<int> result = (from x in candidateSpots.Values where (x.score == targetsPositions.Count) select x.index).ToList();

			outputSpots = new List<Vector3>(result.Count);
			foreach(int elmt in result)
			{
				outputSpots.Add(visibilityStruct.visibilityArray[elmt].position);
			}

			if(bSort)
			{
				outputSpots = (from c in outputSpots orderby c.DistanceSq(myPosition_forSorting) select c).ToList();
			}

			return outputSpots.Count > 0;
		}

		// ----------------- End of findSpotsToLookAt -----------------

		private bool useBaseFileName;
		/// <summary>
		/// Changing the value recreates the baked-data handle; setting the same value keeps the
		/// current handle.
		/// </summary>
		public bool UseBaseFileName
		{
			get
			{
				return useBaseFileName;
			}
			set
			{
				if(useBaseFileName != value)
				{
					useBaseFileName = value;
					bakedData = BakedData.Create(this);
				}
			}
		}

		/// <summary>
		/// Delegates to the baked-data handle with the current version constant and mesh hash; the
		/// hash covers the nav mesh and GridStep.
		/// </summary>
		public bool IsDirty => bakedData.IsDirty(saveVersion, GetMeshesHash());

		/// <summary>
		/// The order is required: Generate builds the raw lists, compressGraph rewrites them with
		/// aggregates, expandedSize is measured on the compressed graph by expanding it back, and
		/// only then is everything saved.
		/// </summary>
		[Verb]
		public void Bake()
		{
			DateTime startTime = DateTime.Now;

			Generate();
			DateTime generateTime = DateTime.Now;

			compressGraph(visibilityStruct);
			DateTime compressTime = DateTime.Now;
			computeMainAggregatesSizeWhenExpanded();
			compressTime = DateTime.Now;

			SaveBakedData();

		}

		/// <summary>
		/// Stores each element's fully expanded leaf count, cast to ushort. VisibleBy_list uses it
		/// as a list capacity, and the baked file keeps it.
		/// </summary>
		private void computeMainAggregatesSizeWhenExpanded()
		{
			for(int i = 0; i < visibilityStruct.visibilityArray.Count; i++)
			{
				visibilityStruct.visibilityArray[i].expandedSize = (ushort)VisibleByIndex(i).Count;
			}
		}
		/// <summary>
		/// Returns the leaf count recorded at bake time, not a fresh count.
		/// </summary>
		public int VisibilityListSize(int iVisGraph)
		{
			return visibilityStruct.visibilityArray[iVisGraph].expandedSize;
		}

		/// <summary>
		/// Falls back to the default hash when there is no nav mesh. Otherwise it combines the nav
		/// mesh's hash with GridStep, so IsDirty sees a change to either.
		/// </summary>
		private int GetMeshesHash()
		{
		    NavMeshComponent navMeshComp = World.Root.AllComponents.OfType<NavMeshComponent>().FirstOrDefault();

		    var hash = Ixtarex.Util.HashSum.Default;

            if (navMeshComp != null)
              hash = Ixtarex.Util.HashSum.FromObjects(navMeshComp.GetMeshesHash(), gridInfo.step);
          return hash.Value;
		}

		private void compressGraph(VisibilityStruct visStruct)
		{
			compressGraph_05(visStruct);
		}

		/// <summary>
		/// Size in bytes that the graph would take in the cached format, which compressGraph_05
		/// uses to measure the gain of each round. Through SaveCachedData it also sets
		/// bakedData.Version and Hash.
		/// </summary>
		private long computeCost(VisibilityStruct visStruct)
		{
			return SaveCachedData(visStruct, true);
		}


		/// <summary>
		/// A poly index with a weight; the mapping in this component always sets the weight to 1,
		/// and both fields are baked.
		/// </summary>
		private class WeightedNavMeshPoly {
			public float weight;
			public int polyIdx;

			public WeightedNavMeshPoly(int polyIdx, float weight) {
				this.polyIdx = polyIdx;
				this.weight = weight;
			}
		}

		/// <summary>
		/// Compresses the visibility lists in two phases. Phase 1 pairs elements whose lists share
		/// the most element entries into level-1 aggregates, greedily from the element with the
		/// longest list down. Phase 2 repeats rounds that pair aggregates of the previous level
		/// that appear together in many lists. Every merge swaps the two children for the new
		/// aggregate index in each list that holds both. The rounds stop once a round shrinks the
		/// serialized size by less than 1%.
		/// </summary>
		private void compressGraph_05(VisibilityStruct visibilityStruct)
		{
			var lastDisplay = DateTime.MinValue;

			List<AggregateInfos> listAggregateInfos = new List<AggregateInfos>();
			ushort currentAggregateLevel = 0;
			long ref_cost_start = computeCost(visibilityStruct);
			long ref_cost = ref_cost_start;
			currentAggregateLevel++;

			bool bLoop;
			List<ushort> index_sorted = new List<ushort>(visibilityStruct.visibilityArray.Count);
			List<bool> pairedElements = new List<bool>(visibilityStruct.visibilityArray.Count);
			for(ushort i = 0; i < visibilityStruct.visibilityArray.Count; i++)
			{
				index_sorted.Add(i);
				pairedElements.Add(false);
			}
			// Elements with the longest lists are visited first; because LINQ ordering is stable,
			// ties keep index order.
			index_sorted = (from c in index_sorted orderby visibilityStruct.visibilityArray[c].visibleByIndex.Count descending select c).ToList();
			int ii;
			for(ii = 0; ii < index_sorted.Count; ii++)
			{
				ushort i = index_sorted[ii];
				// An element already merged in this phase is skipped, so every element joins at
				// most one level-1 aggregate.
				if(!pairedElements[i])
				{
					ScoreMax scoreMax = new ScoreMax();
					scoreMax.j_indiceMax = -1;
					scoreMax.scoreMax = -1;
					scoreMax.list_i_orig_max = null;
					scoreMax.list_j_orig_max = null;

					int maxThreads = Math.Max(1, Environment.ProcessorCount - 1);
					List<VisibilityPhase1Thread> listVisTh = new List<VisibilityPhase1Thread>();
					List<Task> taskList = new List<Task>();
					int m = 1;
					for(; m < maxThreads; m++)
					{ // we run a loop on maxThreads - 1 and for the last entry we don't create a separated thread
						VisibilityPhase1Thread visTh = new VisibilityPhase1Thread(m, maxThreads, visibilityStruct, ii, i, scoreMax, index_sorted, pairedElements, null);
						listVisTh.Add(visTh);
						taskList.Add(Task.Run(() =>
						                      {
							visTh.run();
						}));
					}
					{
						m = 0;
						VisibilityPhase1Thread visTh = new VisibilityPhase1Thread(m, maxThreads, visibilityStruct, ii, i, scoreMax, index_sorted, pairedElements, (m == 0 ? this.Log : null));
						visTh.run();
					}
					// wait for all thread jobs to finish
					for(m = 0; m < taskList.Count; m++)
					{
						taskList[m].Wait();
					}
					if(scoreMax.j_indiceMax >= 0)
					{ //if it was not possible to find another visGraph element in order to fuse, this "if" won't be called.
						pairedElements[i] = true;
						pairedElements[scoreMax.j_indiceMax] = true;
						Aggregate aggregate;
						// The new aggregate index is the next free slot after all elements and
						// earlier aggregates, so with 1000 elements and 5 aggregates it is 1005.
						// It must fit in a ushort.
						ushort aggregate_index = (ushort)(visibilityStruct.aggregates.Count + visibilityStruct.visibilityArray.Count);
						if(i < scoreMax.j_indiceMax)
						{
							aggregate.Child0 = i;
							aggregate.Child1 = (ushort)scoreMax.j_indiceMax;
						}
						else
						{
							aggregate.Child0 = (ushort)scoreMax.j_indiceMax;
							aggregate.Child1 = i;
						}
						visibilityStruct.aggregates.Add(aggregate);
						AggregateInfos info;
						info.index = aggregate_index;
						info.level = currentAggregateLevel;

						// The stored lists may already contain aggregate indices, so the copies
						// are expanded to leaves before intersecting. The intersection, the
						// elements that see both i and j, becomes the aggregate's visibleByIndex.
						List<ushort> list_i_orig = scoreMax.list_i_orig_max.ToList();
						List<ushort> list_j_orig = scoreMax.list_j_orig_max.ToList();
						expandAggregatesList(ref list_i_orig, visibilityStruct, true);
						expandAggregatesList(ref list_j_orig, visibilityStruct, true);

						// Both branches yield the same elements and differ only in the order of
						// the result. Index 0 exists because each list holds its own element.
						if(list_i_orig[0] <= list_j_orig[0])
							info.visibleByIndex = (list_i_orig.Intersect(list_j_orig)).ToList();
						else
							info.visibleByIndex = (list_j_orig.Intersect(list_i_orig)).ToList();

						listAggregateInfos.Add(info);

						//remove original elements
						{
							int foundIndex;
							// In each element that sees both, the two entries are replaced by one
							// aggregate index, so that list shrinks by one.
							foreach(ushort idx in info.visibleByIndex)
							{
								// Binary search assumes sorted lists. On a miss the list is sorted
								// and searched once more.
								foundIndex = visibilityStruct.visibilityArray[idx].visibleByIndex.BinarySearch(i);
								if(foundIndex < 0)
								{
									visibilityStruct.visibilityArray[idx].visibleByIndex.Sort();
									foundIndex = visibilityStruct.visibilityArray[idx].visibleByIndex.BinarySearch(i);
								}
								if(foundIndex >= 0)
								{
									visibilityStruct.visibilityArray[idx].visibleByIndex.RemoveAt(foundIndex);
								}
									
								int found_j = visibilityStruct.visibilityArray[idx].visibleByIndex.BinarySearch((ushort)scoreMax.j_indiceMax);
								if(found_j < 0)
								{
									visibilityStruct.visibilityArray[idx].visibleByIndex.Sort();
									found_j = visibilityStruct.visibilityArray[idx].visibleByIndex.BinarySearch((ushort)scoreMax.j_indiceMax);
								}
								if(found_j >= 0)
								{
									visibilityStruct.visibilityArray[idx].visibleByIndex.RemoveAt(found_j);
								}
								
								// The aggregate index is appended at the end of the list,
								// unsorted, which is why a later binary search on the same list
								// can miss at first.
								visibilityStruct.visibilityArray[idx].visibleByIndex.Add(aggregate_index);
							}
						}
					}
				}
				
				if(this.Log != null)
				{
					TimeSpan measure = lastDisplay - DateTime.Now;
					measure = measure.Duration();
					if(measure.TotalSeconds > 1.0)
					{
						float percent = ((float)ii / (float)index_sorted.Count);
						lastDisplay = DateTime.Now;
					}
				}
			}
			if(this.Log != null)
			{
				lastDisplay = DateTime.Now;
			}
			{
				// Size after phase 1, which becomes the reference for the first round of phase 2.
				long cost = computeCost(visibilityStruct);
				float ratioLocal = (float)(ref_cost - cost) / (float)(ref_cost);
				float ratioGlobal = (float)(ref_cost_start - cost) / (float)(ref_cost_start);
				ref_cost = cost;
			}
			
			bLoop = true;
			int iteration = 1;
			//---------------------------
			while(bLoop)
			{
				// bLoop is set again only when this round creates an aggregate that at least one
				// element sees.
				bLoop = false;
				// Each round raises the level, so scoring only pairs aggregates created in the
				// round before.
				currentAggregateLevel++;

				Dictionary<ushort, ScoreInteger>[] dicoAggregateScore = null;
				{
					// One dictionary per index in the whole space, keyed by the lower index of a
					// pair; only aggregate slots ever receive entries.
					int arraySize = visibilityStruct.visibilityArray.Count + visibilityStruct.aggregates.Count;
					dicoAggregateScore = new Dictionary<ushort, ScoreInteger>[arraySize];
					for(int i = 0; i < arraySize; i++)
						dicoAggregateScore[i] = new Dictionary<ushort, ScoreInteger>();
				}

				// One flag per existing aggregate, so each one joins at most one new aggregate per
				// round. Aggregates created during this round lie past the end and are never
				// looked up, since the scores only name older ones.
				List<bool> aggregatesPaired = new List<bool>(listAggregateInfos.Count);
				for(int i = 0; i < listAggregateInfos.Count; i++)
				{
					aggregatesPaired.Add(false);
				}

				// Generating score list
				int maxThreads = Math.Max(1, Environment.ProcessorCount - 1);
				List<VisibilityScoringThread> scoringThreadList = new List<VisibilityScoringThread>();
				List<Task> taskScoringList = new List<Task>();
				int m = 1;
				for(; m < maxThreads; m++)
				{ // we run a loop on maxThreads - 1 and for the last entry we don't create a separated thread
					VisibilityScoringThread visGenTh = new VisibilityScoringThread(m, maxThreads, listAggregateInfos, visibilityStruct, dicoAggregateScore, iteration, currentAggregateLevel, null);
					scoringThreadList.Add(visGenTh);
					taskScoringList.Add(Task.Run(() =>
					                             {
						visGenTh.run();
					}));
				}
				{
					m = 0;
					VisibilityScoringThread visGenTh = new VisibilityScoringThread(m, maxThreads, listAggregateInfos, visibilityStruct, dicoAggregateScore, iteration, currentAggregateLevel, null);
					visGenTh.run();
				}
				// wait for all thread jobs to finish
				for(m = 0; m < taskScoringList.Count; m++)
				{
					taskScoringList[m].Wait();
				}

				List<KeyValuePair<Aggregate, ScoreInteger>> topSpots = null;
				{
					List<KeyValuePair<Aggregate, ScoreInteger>> list;
					int arrayLgh = 0;
					// Entries are counted first so the flat list is allocated once; each
					// dictionary is cleared after it has been copied.
					for(int i = 0; i < dicoAggregateScore.Length; i++)
					{
						foreach(var kvp in dicoAggregateScore[i])
						{
							arrayLgh++;
						}
					}

					list = new List<KeyValuePair<Aggregate, ScoreInteger>>(arrayLgh);
					for(ushort i = 0; i < dicoAggregateScore.Length; i++)
					{
						Aggregate aggregate;
						aggregate.Child0 = i;
						foreach(KeyValuePair<ushort, ScoreInteger> kvp in dicoAggregateScore[i])
						{
							aggregate.Child1 = kvp.Key;
							ScoreInteger scoreValue = kvp.Value;
							list.Add(new KeyValuePair<Aggregate, ScoreInteger>(aggregate, scoreValue));
						}
						dicoAggregateScore[i].Clear();
						if(this.Log != null)
						{
							TimeSpan measure = lastDisplay - DateTime.Now;
							measure = measure.Duration();
							if(measure.TotalSeconds > 1.0)
							{
								float percent = ((float)i / (float)dicoAggregateScore.Length);
								lastDisplay = DateTime.Now;
							}
						}
					}

					// Pairs that the most elements see together are tried first, greedily.
					topSpots = (from c in list orderby c.Value.value descending select c).ToList(); 
					list = null;
				}

				for(int i = 0; i < topSpots.Count; ++i)
				{
					ushort first_vis, second_vis;
					first_vis = topSpots[i].Key.Child0;
					second_vis = topSpots[i].Key.Child1;
					int first_vis_no_aggr, second_vis_no_aggr;
					first_vis_no_aggr = first_vis - visibilityStruct.visibilityArray.Count;
					second_vis_no_aggr = second_vis - visibilityStruct.visibilityArray.Count;
					// Both indices are aggregates, so subtracting Count gives their positions in
					// listAggregateInfos and aggregatesPaired.
					if(!aggregatesPaired[first_vis_no_aggr] && !aggregatesPaired[second_vis_no_aggr])
					{
						{
							List<ushort> ai = listAggregateInfos[first_vis_no_aggr].visibleByIndex;
							List<ushort> aj = listAggregateInfos[second_vis_no_aggr].visibleByIndex;
							List<ushort> onlyInA, onlyInB, intersection;
							intersectLists(ai, aj, out intersection, out onlyInA, out onlyInB);
							// Profitability is judged on the two aggregates' lists of observing
							// elements, and their intersection becomes the new aggregate's list.
							if(IsAggregateProfitable(intersection, onlyInA, onlyInB, ai, aj))
							{
								aggregatesPaired[first_vis_no_aggr] = true;
								aggregatesPaired[second_vis_no_aggr] = true;
								
								Aggregate aggregate;
								ushort aggregate_index = (ushort)(visibilityStruct.aggregates.Count + visibilityStruct.visibilityArray.Count);
								aggregate = new Aggregate();
								if(first_vis < second_vis)
								{
									aggregate.Child0 = first_vis;
									aggregate.Child1 = (ushort)second_vis;
								}
								else
								{
									aggregate.Child0 = (ushort)second_vis;
									aggregate.Child1 = first_vis;
								}
								visibilityStruct.aggregates.Add(aggregate);
								
								AggregateInfos info;
								info.level = currentAggregateLevel;
								info.index = aggregate_index;
								info.visibleByIndex = intersection;
								listAggregateInfos.Add(info);

								foreach(ushort idx in info.visibleByIndex)
								{
									// For an element that sees both, its two entries are replaced
									// by the new aggregate, and the element is dropped from both
									// children's lists, since it now reaches them through the
									// parent.
									if(idx < visibilityStruct.visibilityArray.Count)
									{
										visibilityStruct.visibilityArray[idx].visibleByIndex.Remove(first_vis);
										visibilityStruct.visibilityArray[idx].visibleByIndex.Remove(second_vis);
										visibilityStruct.visibilityArray[idx].visibleByIndex.Add(aggregate_index);
										
										listAggregateInfos[first_vis_no_aggr].visibleByIndex.Remove(idx);
										listAggregateInfos[second_vis_no_aggr].visibleByIndex.Remove(idx);
									}
									else
									{
										listAggregateInfos[idx].visibleByIndex.Remove(first_vis);
										listAggregateInfos[idx].visibleByIndex.Remove(second_vis);
										listAggregateInfos[idx].visibleByIndex.Add(aggregate_index);
									}
									bLoop = true;
								}
							}
						}
					}
					if(this.Log != null)
					{
						TimeSpan measure = lastDisplay - DateTime.Now;
						measure = measure.Duration();
						if(measure.TotalSeconds > 1.0)
						{
							float percent = ((float)i / (float)topSpots.Count);
							lastDisplay = DateTime.Now;
						}
					}

				}
				
				{
					long cost = computeCost(visibilityStruct);
					float ratioLocal = (float)(ref_cost - cost) / (float)(ref_cost);
					float ratioGlobal = (float)(ref_cost_start - cost) / (float)(ref_cost_start);
					// The loop ends when the size shrank by less than 1%, even if merges happened:
					// going from 100000 to 99500 bytes is 0.5% and stops it.
					if(((float)(ref_cost - cost) / (float)(ref_cost)) < 0.01f)
						bLoop = false;
					ref_cost = cost;
					iteration++;
				}
			}
			//---------------------------
		}
	}
}
