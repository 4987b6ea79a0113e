/*
 * Draws the scene into an offscreen colour and depth target at an adjustable resolution, then
 * stretches that image over the main display. The offscreen target is allocated once at the
 * maximum size. Each Render clamps Width and Height, saves the caller's framebuffer and viewport,
 * points drawing at the offscreen target, clears it and resets render state before calling the
 * delegate. It then restores the saved target and draws a unit quad whose texture coordinates
 * cover only the part of the buffer that was rendered. Callers can change Width and Height between
 * frames without any reallocation.
 */
namespace PSSCommon
{
    using Sce.PlayStation.Core;
    using Sce.PlayStation.Core.Graphics;
    using Sce.PlayStation.Core.Imaging;
    using System;

    public class FullscreenEffectRescale : FullscreenEffect
    {
        /// <summary>
        /// Resolution used by the next Render. Callers may set any value; Render clamps it to
        /// 2..MaxWidth and 2..MaxHeight and writes the clamped value back.
        /// </summary>
        public int Width;
        public int Height;
        private int MaxWidth;
        private int MaxHeight;
        private FrameBuffer OffscreenFB;
        private HSTexture OffscreenBuffer;
        private DepthBuffer OffscreenDepthBuffer;
        private HSPrimitive BlitPrim;

        public FullscreenEffectRescale(int max_width, int max_height)
        {
            this.MaxWidth = max_width;
            this.MaxHeight = max_height;
            this.Width = max_width;
            this.Height = max_height;
            // Sized to the maximum once. Smaller resolutions draw only into its top-left region,
            // and the blit's texture scale picks that region out.
            this.OffscreenBuffer = HSTexture.CreateRenderTarget("Rescale buffer", max_width, max_height, PixelFormat.Rgba);
            this.OffscreenDepthBuffer = new DepthBuffer(max_width, max_height, PixelFormat.Depth24Stencil8);
            this.OffscreenFB = new FrameBuffer();
            this.OffscreenFB.SetColorTarget(this.OffscreenBuffer.PSSTexture, 0);
            this.OffscreenFB.SetDepthTarget(this.OffscreenDepthBuffer);
            // Unit quad from (0,0) to (1,1) as a four-vertex strip; at draw time the world matrix
            // stretches it to the display. V runs opposite to Y (y 0 takes v 1), so the image is
            // flipped vertically when blitted.
            this.BlitPrim = new HSPrimitive(VertexPCT.Format, HSPrimitive.PrimitiveType.TriStrip);
            VertexPCT[] vpt = new VertexPCT[4];
            vpt[0].Position = new Vector3(0f, 0f, 0.1f);
            vpt[0].Colour = Colours.White;
            vpt[0].TexCoords0 = new Vector2(0f, 1f);
            vpt[1].Position = new Vector3(1f, 0f, 0.1f);
            vpt[1].Colour = Colours.White;
            vpt[1].TexCoords0 = new Vector2(1f, 1f);
            vpt[2].Position = new Vector3(0f, 1f, 0.1f);
            vpt[2].Colour = Colours.White;
            vpt[2].TexCoords0 = new Vector2(0f, 0f);
            vpt[3].Position = new Vector3(1f, 1f, 0.1f);
            vpt[3].Colour = Colours.White;
            vpt[3].TexCoords0 = new Vector2(1f, 0f);
            this.BlitPrim.SetData<VertexPCT>(ref vpt, 4);
        }

        public override void Render(FullscreenEffect.RenderSceneContentsDelegate render_delegate)
        {
            ImageRect viewport = Renderer.Context.GetViewport();
            // Example: with a maximum of 960, a Width of 1 becomes 2 and a Width of 5000 becomes
            // 960.
            this.Width = Math.Min(Math.Max(this.Width, 2), this.MaxWidth);
            this.Height = Math.Min(Math.Max(this.Height, 2), this.MaxHeight);
            int width = this.Width;
            int height = this.Height;
            // Saved so that the blit at the end goes back to whatever target the caller had bound,
            // with its own viewport and 2D transforms.
            FrameBuffer frameBuffer = Renderer.Context.GetFrameBuffer();
            Renderer.Context.SetFrameBuffer(this.OffscreenFB);
            Renderer.Context.SetViewport(0, 0, width, height);
            RenderStateManager.SetDefault2DTransforms(width, height);
            Renderer.Context.SetClearColor(0f, 0.3f, 0.8f, 1f);
            Renderer.Context.Clear();
            RenderStateManager.SetDefaultState();
            // Resets the state manager's cache after switching targets, so the delegate's state
            // changes are sent again rather than skipped as already set.
            RenderStateManager.InvalidateAllCachedState();
            render_delegate();
            Renderer.Context.SetFrameBuffer(frameBuffer);
            Renderer.Context.SetViewport(viewport.X, viewport.Y, viewport.Width, viewport.Height);
            RenderStateManager.SetDefault2DTransforms(frameBuffer.Width, frameBuffer.Height);
            Shader.ActiveShader = Shaders.Standard2D;
            Shader.ActiveShader.SetUniform(Shader.ShaderUniform.Texture0, 0, this.OffscreenBuffer);
            Shader.ActiveShader.SetUniformCol(Shader.ShaderUniform.VertexColourModulate, Colours.White);
            // Offset 0,0 with scale = rendered size / buffer size. Example: 480 wide in a 960-wide
            // buffer gives a u scale of 0.5, so the full-screen quad samples only the rendered
            // half.
            Vector4 v = new Vector4(0f, 0f, ((float) width) / ((float) this.OffscreenBuffer.Width), ((float) height) / ((float) this.OffscreenBuffer.Height));
            Shader.ActiveShader.SetUniform(Shader.ShaderUniform.TexCoord0OffsetScale, v);
            // Stretches the unit quad from 0 to display width-1 and from 0 to display height-1 in
            // 2D coordinates.
            Matrix4 mat = Matrix4.Scale((float) (DisplayManager.MainDisplayWidth - 1), (float) (DisplayManager.MainDisplayHeight - 1), 1f);
            RenderStateManager.SetWorldMatrix2D(ref mat);
            this.BlitPrim.Render();
        }
    }
}
