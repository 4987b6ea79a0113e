/*
 * Holds every entity in a scene and drives its per-frame passes. Update and Simulate walk the
 * entities layer by layer, and Render draws them sorted and culled against screen rectangles.
 * Simulate also tests new touches against touchable entities, removes entities flagged to die, and
 * only then adds the ones queued with QueueForAdd. Each entity sits in AllEntities,
 * AllRenderableEntities and its layer list at once, and Add and Remove keep the three in step. For
 * partial redraws, UpdateRenderData refreshes screen footprints, GetDirtyRectangle unions the
 * changed ones, and ClearEntityRedrawFlags resets that state.
 */
using System;
using System.Collections.Generic;
using Sce.PlayStation.Core;

namespace PSSCommon
{
	public class EntityWorld : IDisposable
	{
		public List<Entity> AllEntities = new List<Entity>();
		/// <summary>
		/// Holds the same entities as AllEntities, but Render re-sorts it with RenderSort whenever
		/// it runs outside simple mode, so its order changes between frames.
		/// </summary>
		public List<Entity> AllRenderableEntities = new List<Entity>();
		private RenderSortComparer RenderSort = new RenderSortComparer();

		/// <summary>
		/// One list per Layers value, each filled with an empty list in the constructor; Update and
		/// Simulate walk them from index 0 upward, so lower layers run first.
		/// </summary>
		public List<Entity>[] EntitiesByLayer = new List<Entity>[(int)Layers.NumLayers];
		public delegate void UnhandledTouchHandler(TouchManager.Touch touch);
		public bool AllowTouch = true;
		
		/// <summary>
		/// When set, Simulate returns at once, so touch handling, runtime counting, death removal
		/// and queued adds all wait; Update still runs.
		/// </summary>
		public bool Paused = false;

		/// <summary>
		/// Gives every entity a full-display footprint and lets Render skip the footprint validity
		/// check.
		/// </summary>
		public bool noCulling = false;
		/// <summary>
		/// When set, Render draws AllRenderableEntities in their current order, with no footprint
		/// update, sorting, culling or scissoring.
		/// </summary>
		public bool simpleRenderingMode = false;

		private bool doingSimulate = false;
		private List<Entity> addQueue = new List<Entity>();

		/// <summary>
		/// Sum of Time.FrameTime over unpaused Simulate calls; Reset sets it back to zero.
		/// </summary>
		public float totalRuntime = 0.0f;
		/// <summary>
		/// Rectangles here and in footprints are (minX, minY, maxX, maxY); X not below Z marks a
		/// rectangle as empty, so (0,0,-1,-1) means no extra dirty area.
		/// </summary>
		private Vector4 ExtraDirtyRegion = new Vector4(0, 0, -1, -1);
		
		private class RenderSortComparer : IComparer<Entity>
		{
			/// <summary>
			/// Opaque entities come first in ascending key order, then non-opaque ones in
			/// descending key order; e.g. opaque keys 5 and 2 with non-opaque keys 1 and 9 give the
			/// order 2, 5, 9, 1.
			/// </summary>
			public int Compare(Entity x, Entity y)
			{
				if (x.renderOpaque && y.renderOpaque) {
					return x.RenderSortKey.CompareTo(y.RenderSortKey);
				} else if (x.renderOpaque && !y.renderOpaque) {
					return -1;
				} else if (!x.renderOpaque && y.renderOpaque) {
					return 1;
				} else {
					// both non-opaque, sort in reverse depth order
					return -x.RenderSortKey.CompareTo(y.RenderSortKey);
				}
			}
		}

		/// <summary>
		/// Pairs a touched entity with the distance used to rank hits; 2D hits store the entity's
		/// RenderSortKey and 3D hits the ray parameter from the bounds test, so both kinds are
		/// ranked in one list.
		/// </summary>
		private class TouchedEntityData : IComparable
		{
			public ITouchable touchedEntity;
			public float distance;
			
			public TouchedEntityData(ITouchable actor, float sortDistance)
			{
				touchedEntity = actor;
				distance = sortDistance;
			}
			
			/// <summary>
			/// Returns 1 for null or any other type, ranking this instance after it; otherwise the
			/// smaller distance sorts first.
			/// </summary>
			public int CompareTo(object obj)
			{
				if (obj == null) {
					return 1;
				}
				if (obj is TouchedEntityData) {
					return distance.CompareTo(((TouchedEntityData)obj).distance);
				} else {
					return 1;
				}
			}
		}
		
		public EntityWorld ()
		{
			// Initialization
			for (int i = 0; i < (int)Layers.NumLayers; ++i) {
				EntitiesByLayer[i] = new List<Entity>();
			}
		}
		
		/// <summary>
		/// Disposes every entity first, then Reset detaches them all and zeroes the runtime,
		/// leaving the world lists empty.
		/// </summary>
		public void Dispose()
		{
			foreach (Entity e in AllEntities) {
				e.Dispose();
			}
			Reset();
		}
		
		/// <summary>
		/// Throws if the entity already belongs to any world, this one included, so an entity can't
		/// be listed twice. The layer list is chosen from GetLayer at this moment.
		/// </summary>
		public void Add(Entity entity)
		{
			if (entity.World != null) {
				throw new System.Exception("Entity is already in a world!");
			}
			
			entity.AttachToWorld(this);
			AllEntities.Add(entity);
			AllRenderableEntities.Add(entity);
			EntitiesByLayer[(int)entity.GetLayer()].Add(entity);
		}

		/// <summary>
		/// World is checked only at queue time, so queuing the same entity twice makes the second
		/// Add throw at the end of Simulate.
		/// </summary>
		public void QueueForAdd(Entity entity)
		{
			if (entity.World != null)
			{
				throw new System.Exception("Entity is already in a world!");
			}

			// add the entity to the pending queue, to be processed in the next simulate() call
			addQueue.Add(entity);
		}

		/// <summary>
		/// Silently ignores an entity in no world but throws for one in another world. The layer
		/// list comes from GetLayer now, so it has to match the layer the entity had when added.
		/// </summary>
		public void Remove(Entity entity)
		{
			if (entity.World == null) {
				// entity is not in any world, just ignore
				return;
			}
			
			if (entity.World != this) {
				throw new System.Exception("Entity is not in this world!");
			}
			
			entity.DetachFromWorld();
			AllEntities.Remove(entity);
			AllRenderableEntities.Remove(entity);
			EntitiesByLayer[(int)entity.GetLayer()].Remove(entity);
		}
		
		/// <summary>
		/// Removes index 0 in a loop because Remove shrinks AllEntities; entities are detached here
		/// but not disposed.
		/// </summary>
		public void Reset()
		{
			while (AllEntities.Count > 0) {
				Remove(AllEntities[0]);
			}
			totalRuntime = 0.0f;
		}
		
		public void Update()
		{
			for (int i = 0; i < (int)Layers.NumLayers; ++i) {
				foreach (Entity entity in EntitiesByLayer[i]) {
					entity.Update();
				}
			}
		}
		
		public void Simulate()
		{
			if (Paused) {
				return;
			}

			// Advanced after the pause check, so paused frames don't count toward the runtime.
			totalRuntime += Time.FrameTime;
			HandleTouchInput();
			for (int i = 0; i < (int)Layers.NumLayers; ++i) {
				foreach (Entity entity in EntitiesByLayer[i]) {
					entity.Simulate();
				}
			}
			
			// FindAll returns a separate list, so Remove can change AllEntities while the loop
			// below runs.
			List<Entity> entitiesToRemove = AllEntities.FindAll(delegate (Entity x)
			  {
				return x.ShouldDie;
			  }
			);
			
			foreach (Entity entity in entitiesToRemove) {
				Remove(entity);
				entity.Dispose();
			}

			// Queued entities join only after dead ones are removed, so they are first simulated
			// on the next call.
			foreach (Entity entity in addQueue) {
				Add(entity);
			}
			addQueue.Clear();
		}
		
		/// <summary>
		/// With renderDirtyOnly, drawing is clipped to the union of the old and new footprints of
		/// changed entities plus any extra dirty region; clearTarget fills the target with opaque
		/// black first.
		/// </summary>
		public void Render(bool renderDirtyOnly = false, bool clearTarget = false)
		{
			if (simpleRenderingMode) {
				foreach (Entity entity in AllRenderableEntities) {
					entity.Render();
				}
			} else {
				// A full render refreshes every footprint and sort key; a dirty-only render
				// refreshes just the entities whose NeedsRedraw is true.
				UpdateRenderData(!renderDirtyOnly);
				Vector4 renderableRegion = new Vector4(0, 0, DisplayManager.MainDisplayWidth, DisplayManager.MainDisplayHeight);
				if (renderDirtyOnly) {
					renderableRegion = GetDirtyRectangle();
					// GetDirtyRectangle returns min MaxValue and max MinValue when nothing was
					// dirty, so X exceeds Z and the frame is skipped.
					if (renderableRegion.X > renderableRegion.Z) {
						// Nothing to draw.
						return;
					}
					Renderer.SetScissorRegion(renderableRegion.Xy, renderableRegion.Zw);
				}
				if (clearTarget) {
					Renderer.Context.SetClearColor(0, 0, 0, 1.0f);
					Renderer.Context.Clear();
				}
				// Sorting comes after UpdateRenderData so the keys it just wrote decide the order.
				AllRenderableEntities.Sort(RenderSort);
				foreach (var entity in AllRenderableEntities) {
					// Only valid footprints (X below Z) are drawn unless noCulling is set. The
					// overlap test then drops footprints lying wholly outside the region; e.g.
					// footprint (700,0,800,50) against region (0,0,640,480) has X 700 above Z 640
					// and is skipped.
					if (entity.InternalScreenspaceFootprint.X < entity.InternalScreenspaceFootprint.Z || noCulling) {
						if (entity.InternalScreenspaceFootprint.X > renderableRegion.Z ||
							entity.InternalScreenspaceFootprint.Z < renderableRegion.X ||
							entity.InternalScreenspaceFootprint.Y > renderableRegion.W ||
							entity.InternalScreenspaceFootprint.W < renderableRegion.Y) {
							// We're off-screen.  Optimization catch in case we've taken the approach
							// of not deleting entities every time they go off-screen.
							continue;
						}
						entity.Render();
					}
				}
				if (renderDirtyOnly) {
					Renderer.UnsetScissionRegion();
				}
			}
		}
		
		private void UpdateRenderData(bool updateAll)
		{
			// With no active camera it returns without touching any footprint, so the previous
			// ones stay in use.
			Camera cam = Camera.GetActiveCamera();
			if (cam == null) {
				return;
			}
			Vector3 camPos = cam.Matrix.ColumnW.Xyz;
			foreach (var entity in AllRenderableEntities) {
				if (!updateAll && !entity.NeedsRedraw()) {
					continue;
				}
				Vector3 min, max;
				bool coversEntireScreen, boundsAre2D;
				entity.GetRenderBounds(out min, out max, out coversEntireScreen, out boundsAre2D);
				Vector2 screenMin = new Vector2(float.MaxValue, float.MaxValue);
				Vector2 screenMax = new Vector2(float.MinValue, float.MinValue);
				if (coversEntireScreen || noCulling) {
					screenMin = Vector2.Zero;
					screenMax = new Vector2(DisplayManager.MainDisplayWidth, DisplayManager.MainDisplayHeight);
				} else {
					if (boundsAre2D) {
						// 2D bounds are taken as screen pixels exactly as given, with no clamping.
						screenMin = min.Xy;
						screenMax = max.Xy;
					} else {
						// All eight box corners are projected, but only those with positive
						// projected Z widen the rectangle, which is then clamped to the display.
						// If no corner qualifies, clamping gives min.X equal to the display width
						// and max.X 0, so the footprint is marked empty below.
						Vector3[] points = new Vector3[8];
						points[0] = cam.Project(new Vector3(min.X, min.Y, min.Z));
						points[1] = cam.Project(new Vector3(min.X, min.Y, max.Z));
						points[2] = cam.Project(new Vector3(min.X, max.Y, min.Z));
						points[3] = cam.Project(new Vector3(min.X, max.Y, max.Z));
						points[4] = cam.Project(new Vector3(max.X, min.Y, min.Z));
						points[5] = cam.Project(new Vector3(max.X, min.Y, max.Z));
						points[6] = cam.Project(new Vector3(max.X, max.Y, min.Z));
						points[7] = cam.Project(new Vector3(max.X, max.Y, max.Z));
						for (int i = 0; i < 8; ++i) {
							if (points[i].Z > 0) {
								screenMin.X = Math.Min(screenMin.X, points[i].X);
								screenMin.Y = Math.Min(screenMin.Y, points[i].Y);
								screenMax.X = Math.Max(screenMax.X, points[i].X);
								screenMax.Y = Math.Max(screenMax.Y, points[i].Y);
							}
						}
						screenMin.X = Math.Min(Math.Max(screenMin.X, 0), DisplayManager.MainDisplayWidth);
						screenMin.Y = Math.Min(Math.Max(screenMin.Y, 0), DisplayManager.MainDisplayHeight);
						screenMax.X = Math.Min(Math.Max(screenMax.X, 0), DisplayManager.MainDisplayWidth);
						screenMax.Y = Math.Min(Math.Max(screenMax.Y, 0), DisplayManager.MainDisplayHeight);
					}
				}
				// A zero-width result also counts as empty.
				if (screenMin.X < screenMax.X) {
					entity.InternalScreenspaceFootprint = new Vector4(screenMin, screenMax);
					var actor = entity as Actor;
					if (actor != null) {
						if (!boundsAre2D) {
							Vector3 actorPos = actor.Matrix.ColumnW.Xyz;
							// The key for actors with 3D bounds is the squared XY distance from
							// the camera weighted by 0.01 plus the squared Z distance; e.g. a
							// camera at the origin and an actor at (10,0,5) give 100*0.01 + 25 =
							// 26.
							actor.RenderSortKey = (actorPos - camPos).Xy.LengthSquared() * 0.01f +
								(actorPos.Z - camPos.Z) * (actorPos.Z - camPos.Z);
						}
						// Called for every actor with a visible footprint, after any key set
						// above.
						actor.UpdateRenderSortKey();
					}
				} else {
					// Empty marker; Render and GetDirtyRectangle skip footprints like this.
					entity.InternalScreenspaceFootprint = new Vector4(0, 0, -1, -1);
				}
			}
		}
		
		public void ClearEntityRedrawFlags()
		{
			foreach (var entity in AllRenderableEntities) {
				entity.ClearRedrawFlag();
			}
			// Along with each entity's redraw flag, the extra region goes back to empty, so later
			// dirty rectangles exclude it unless it is added again.
			ExtraDirtyRegion = new Vector4(0, 0, -1, -1);
		}
		
		private Vector4 GetDirtyRectangle()
		{
			// Unions the current and previous footprints of each entity needing redraw, so both
			// where it is and where it was get redrawn; e.g. (10,10,50,50) and last (40,20,80,60)
			// give (10,10,80,60). Empty footprints are skipped.
			Vector4 result = new Vector4(float.MaxValue, float.MaxValue, float.MinValue, float.MinValue);
			foreach (var entity in AllRenderableEntities) {
				if (entity.NeedsRedraw()) {
					if (entity.InternalScreenspaceFootprint.X < entity.InternalScreenspaceFootprint.Z) {
						result.X = Math.Min(result.X, entity.InternalScreenspaceFootprint.X);
						result.Y = Math.Min(result.Y, entity.InternalScreenspaceFootprint.Y);
						result.Z = Math.Max(result.Z, entity.InternalScreenspaceFootprint.Z);
						result.W = Math.Max(result.W, entity.InternalScreenspaceFootprint.W);
					}
					if (entity.InternalLastScreenspaceFootprint.X < entity.InternalLastScreenspaceFootprint.Z) {
						result.X = Math.Min(result.X, entity.InternalLastScreenspaceFootprint.X);
						result.Y = Math.Min(result.Y, entity.InternalLastScreenspaceFootprint.Y);
						result.Z = Math.Max(result.Z, entity.InternalLastScreenspaceFootprint.Z);
						result.W = Math.Max(result.W, entity.InternalLastScreenspaceFootprint.W);
					}
				}
			}
			if (ExtraDirtyRegion.X < ExtraDirtyRegion.Z) {
				result.X = Math.Min(result.X, ExtraDirtyRegion.X);
				result.Y = Math.Min(result.Y, ExtraDirtyRegion.Y);
				result.Z = Math.Max(result.Z, ExtraDirtyRegion.Z);
				result.W = Math.Max(result.W, ExtraDirtyRegion.W);
			}
			return result;
		}

		public void AddExtraDirtyRegion(Vector4 region)
		{
			// Unions the region into the pending one, or replaces the pending one when it is
			// empty; e.g. empty, then (5,5,20,20), then (10,0,30,10) yields (5,0,30,20).
			if (ExtraDirtyRegion.X < ExtraDirtyRegion.Z) {
				ExtraDirtyRegion.X = Math.Min(ExtraDirtyRegion.X, region.X);
				ExtraDirtyRegion.Y = Math.Min(ExtraDirtyRegion.Y, region.Y);
				ExtraDirtyRegion.Z = Math.Max(ExtraDirtyRegion.Z, region.Z);
				ExtraDirtyRegion.W = Math.Max(ExtraDirtyRegion.W, region.W);
			} else {
				ExtraDirtyRegion = region;
			}
		}
		
		private void HandleTouchInput()
		{
			if (!AllowTouch) {
				return;
			}

			Camera cam = Camera.GetActiveCamera();
			if (cam == null) {
				return;
			}

			// Only touches flagged New are tested, so a held finger is offered once; the ray runs
			// between the unprojected depths 0.01 and 1.0 at the touch position.
			foreach (TouchManager.Touch t in TouchManager.ActiveTouches) {
				if (t.New) {
					Vector3 rayStart = cam.Unproject(new Vector3(t.Position.X, t.Position.Y, 0.01f));
					Vector3 rayEnd = cam.Unproject(new Vector3(t.Position.X, t.Position.Y, 1.0f));
					
					List<TouchedEntityData> touchedEntities = new List<TouchedEntityData>();
					foreach(Entity e in AllEntities) {
						if(e is ITouchable) {
							ITouchable interactive = (ITouchable)e;
							Vector3 min, max;
							bool boundsAre2D;
							interactive.GetTouchBounds(out min, out max, out boundsAre2D);
							if (boundsAre2D) {
								// Bounds are in screen pixel coordinates - just do a 2D bounds check
								if (t.Position.X >= min.X && t.Position.X < max.X &&
									t.Position.Y >= min.Y && t.Position.Y < max.Y) {
									touchedEntities.Add(new TouchedEntityData(interactive, e.RenderSortKey));
								}
							} else {
								// Bounds are in local space - Transform the ray into local space and do a 3D bounds check
								Matrix4 modelMatrix = interactive.GetTouchMatrix();
								Matrix4 inverseMatrix = modelMatrix.Inverse();									
								Vector3 localRayStart = inverseMatrix.TransformPoint(rayStart);
								Vector3 localRayEnd = inverseMatrix.TransformPoint(rayEnd);									
								float t0 = CollisionUtils.TestRayWithAABB(localRayStart, localRayEnd, min, max);
								// A negative result means the ray missed the box.
								if (t0 >= 0.0f) {
									touchedEntities.Add(new TouchedEntityData(interactive, t0));
								}
							}
						}
					}
					
					// Sorts the smallest distance first.
					touchedEntities.Sort();
					
					bool handled = false;
					// Hits are offered the touch in order until one returns true; if none does,
					// including when nothing was hit, the UnhandledTouch event fires.
					foreach (TouchedEntityData obj in touchedEntities) {
						if (obj.touchedEntity.NotifyInitialTouch(t)) {
							// if any actor responds to this notification, then we have indeed handled the touch
							handled = true;
							break;
						}
					}
					if (!handled) {
						OnUnhandledTouch(t);
					}
				}
			}
		}

		public event UnhandledTouchHandler UnhandledTouch;

		private void OnUnhandledTouch(TouchManager.Touch touch) {
			// Copying the delegate to a local keeps a subscriber removed between the null check
			// and the call from causing a null invocation.
			UnhandledTouchHandler handler = UnhandledTouch;
			if (handler != null) {
				handler(touch);
			}
		}
	}
}
