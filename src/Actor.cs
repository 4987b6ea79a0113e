using System.Linq;

namespace PSSCommon
{
    /*
     * An actor is an entity in the game world which exists within a defined 
     * space, which has a defined 'matrix', a transform for the entity to go
     * from its local modelspace to its position in the world.  Only actors
     * can be rendered, touched, or other world things.
     */
    public class Actor : Entity, ITouchable
    {
        private Sce.PlayStation.Core.Matrix4 InternalMatrix = Sce.PlayStation.Core.Matrix4.Identity;
        public Sce.PlayStation.Core.Matrix4 Matrix
        {
            get
            {
                return InternalMatrix;
            }

            set
            {
                // Assigning an equal matrix leaves the redraw flag alone, so only a real change of
                // matrix causes a redraw.
                if (InternalMatrix != value)
                {
                    InternalMatrix = value;
                    RedrawQueued = true;
                }
            }
        }

        public virtual void GetBoundingBox(out Sce.PlayStation.Core.Vector3 min, out Sce.PlayStation.Core.Vector3 max)
        {
            // The base box is zero-sized at the origin; subclasses with geometry override this.
            min = Sce.PlayStation.Core.Vector3.Zero;
            max = Sce.PlayStation.Core.Vector3.Zero;
        }

        public override void GetRenderBounds(out Sce.PlayStation.Core.Vector3 min, out Sce.PlayStation.Core.Vector3 max, out bool coversEntireScreen, out bool boundsAre2D)
        {
            GetBoundingBox(out min, out max);
            // Render bounds are in world space: the local box is pushed through InternalMatrix.
            // Touch bounds below stay local and pair with GetTouchMatrix.
            Utils.TransformBounds(ref min, ref max, ref InternalMatrix);
            coversEntireScreen = false;
            boundsAre2D = false;
        }

        public virtual void GetTouchBounds(out Sce.PlayStation.Core.Vector3 minBounds, out Sce.PlayStation.Core.Vector3 maxBounds, out bool boundsAre2D)
        {
            GetBoundingBox(out minBounds, out maxBounds);
            boundsAre2D = false;
        }

        public Sce.PlayStation.Core.Matrix4 GetTouchMatrix()
        {
            return Matrix;
        }
        
        public virtual bool NotifyInitialTouch(TouchManager.Touch touch)
        {
            return true;
        }

        public virtual void UpdateRenderSortKey()
        {
        }

        /*
         * This tells the game that the entity needs to be rendered the next
         * time that the current game update finishes. */
        public void QueueRedraw()
        {
            RedrawQueued = true;
        }

        public override bool NeedsRedraw()
        {
            return RedrawQueued;
        }

        public override void ClearRedrawFlag()
        {
	        // The base call saves this frame's footprint as the last one before the flag drops.
	        base.ClearRedrawFlag();
	        RedrawQueued = false;
        }

        public void RenderLocalModel(Model model)
        {
            // Lights are picked from the actor's translation column only.
            LightManager.LightSetup setup = LightManager.GetLightSetup(World, Matrix.ColumnW.Xyz);
	        model.Render( ref InternalMatrix, setup );
        }

        /// <summary>
        /// Starts true so a new actor is drawn on its first pass.
        /// </summary>
        private bool RedrawQueued = true;
    }
}
