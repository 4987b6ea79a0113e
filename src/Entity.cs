using System;
using System.Linq;

namespace PSSCommon
{
    public class Entity : IDisposable
    {
        public bool ShouldDie = false; 	// Used to signal to an EntityWorld that this Entity should be deleted.
        public EntityWorld World = null;    // The EntityWorld this Entity resides in.

        public float RenderSortKey = 0.0f;
        public bool renderOpaque = false;

        /// <summary>
        /// The default (0, 0, -1, -1) has X &gt; Z, so an entity starts with no valid footprint.
        /// </summary>
        public Sce.PlayStation.Core.Vector4 InternalScreenspaceFootprint = new Sce.PlayStation.Core.Vector4(0, 0, -1, -1);	// Screen area runs from (X, Y) to (Z, W); if X and Y are > Z and W then this entity's footprint isn't valid.
        public Sce.PlayStation.Core.Vector4 InternalLastScreenspaceFootprint = new Sce.PlayStation.Core.Vector4(0, 0, -1, -1);	// Screen area runs from (X, Y) to (Z, W); if X and Y are > Z and W then this entity's footprint isn't valid.

        public Entity()
        {
        }

        // This will get called automatically whenever this Entity dies.  Use this to safely release resources.
        public virtual void Dispose()
        {
        }

        // This is called once per frame to update control logic.
        public virtual void Update()
        {
        }

        // This is called once per frame to update non-control logic.
        public virtual void Simulate()
        {
        }

        // This is called to render this Entity's representation, if it has one, within the current graphics context.
        public virtual void Render()
        {
        }

        // Gets the layer this Entity is on.
        public virtual Layers GetLayer()
        {
            return Layers.Default;
        }

        // This is called when this Entity is added to a World.
        public virtual void AttachToWorld( EntityWorld world )
        {
            World = world;
        }

        // This is called when this Entity dies.
        public virtual void DetachFromWorld()
        {
            // Only X against Z is tested. The area last drawn is marked dirty so the screen is
            // repainted without this entity. World must still be set here, so it is cleared only
            // afterwards.
            if ( InternalLastScreenspaceFootprint.X < InternalLastScreenspaceFootprint.Z )		// Entity is visible on screen!
	        {
		        World.AddExtraDirtyRegion( InternalLastScreenspaceFootprint );
	        }
	        World = null;
        }

        // Gets the bounds to render this Entity within.
        public virtual void GetRenderBounds(out Sce.PlayStation.Core.Vector3 min, out Sce.PlayStation.Core.Vector3 max, out bool coversEntireScreen, out bool boundsAre2D)
        {
            min = Sce.PlayStation.Core.Vector3.Zero;
            max = Sce.PlayStation.Core.Vector3.Zero;
            coversEntireScreen = false;
            boundsAre2D = false;
        }

        // This is used to determine whether this entity needs to be re-rendered this update or not.
        public virtual bool NeedsRedraw()
        {
            // The base entity never asks to be redrawn.
            return false;
        }

        // This is used to indicate that this entity has been rendered.
        public virtual void ClearRedrawFlag()
        {
	        // This is the footprint recorded at render time; DetachFromWorld dirties this copy,
	        // not the current one.
	        InternalLastScreenspaceFootprint = InternalScreenspaceFootprint;
        }
    }
}
