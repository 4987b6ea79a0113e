/*
 * Defines the base type for full-screen effects: Render gets a delegate that draws the scene, and
 * each subclass decides where that drawing lands.
 */
namespace PSSCommon
{
    using Sce.PlayStation.Core;
    using Sce.PlayStation.Core.Graphics;
    using Sce.PlayStation.Core.Imaging;

    public abstract class FullscreenEffect
    {
        public FullscreenEffect()
        {
        }

        public abstract void Render(RenderSceneContentsDelegate render_delegate);

        public delegate void RenderSceneContentsDelegate();
    }
}
