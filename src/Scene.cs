/*
 * HSScene is the base for game scenes. It owns an EntityWorld and keeps the static current scene,
 * switched through SetActiveScene or a queued request. Update polls the touch, button and
 * accelerometer managers, then updates the world and debug menu. Render chains the scene through
 * ActiveFullscreenEffects before drawing the world, then records the camera matrices when caching.
 * With cached rendering on, the world is drawn into a shared static render target that is then
 * drawn over the display as one textured quad.
 */
using System;
using System.Collections.Generic;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Input;
using Sce.PlayStation.Core.Graphics;

namespace PSSCommon
{
	public class HSScene : IDisposable
	{
		// Cache rendering
		protected	static HSTexture	CompositeCache = null;
		/// <summary>
		/// Cache target resources are static, so all scenes share one set; they are built by the
		/// first EnabledCachedRendering call.
		/// </summary>
		static		FrameBuffer			CompositeCacheFB = null;
		static		DepthBuffer			CompositeCacheDepthBuffer = null;
		protected	static HSPrimitive	CompositeCachePrim = null;
		
		// Our currently active scene
		static HSScene ActiveScene = null;
		static HSScene QueuedScene = null;
		
		// Our scene graph
		public	EntityWorld			World = new EntityWorld();
		
		/// <summary>
		/// Changing this field directly skips the resource setup in EnabledCachedRendering.
		/// </summary>
		public bool UseCachedRendering = false;
		int CurrentFullscreenEffectIndex = 0;
		
		/// <summary>
		/// Camera matrices from the previous cached frame, compared with the current camera to
		/// detect movement.
		/// </summary>
		Matrix4 CachedRenderingViewMat = Matrix4.Identity;
		Matrix4 CachedRenderingProjMat = Matrix4.Identity;
		
		public List<FullscreenEffect> ActiveFullscreenEffects = new List<FullscreenEffect>();
		
		public HSScene()
		{
		}
		
		protected virtual void Activate()
		{
		}
		
		protected virtual void Deactivate()
		{
		}
		
		public virtual void Dispose()
		{
			World.Dispose();
		}
		
		public virtual void Update()
		{
			var Touches = Touch.GetData(0);
			TouchManager.Update(Touches);
			
			ButtonManager.Update();
			
			AccelerometerManager.Update();
			
			World.Update();
			
			DebugMenu.Update();
		}

		public virtual void Simulate()
		{
			World.Simulate();
		}
		
		public void RenderMainScene()
		{
			// Only call effect callbacks once
			// and in the right order
			CurrentFullscreenEffectIndex++;
			// Effects form a chain: Render calls effect 0 with this method, and each call here
			// moves to the next effect. With two effects the order is effect0, then effect1, and
			// only the call made at index 2 draws the world. With no effects the index becomes 1,
			// the test fails, and the world is drawn directly.
			if (CurrentFullscreenEffectIndex < ActiveFullscreenEffects.Count)
			{
				ActiveFullscreenEffects[CurrentFullscreenEffectIndex].Render(RenderMainScene);
				return;
			}

			SetupCamera();
			
			if (UseCachedRendering)
			{
				//
				// Cached rendering of the (expensive) background
				//
				
				// Call scene render function to render objects
				// that have changed
				// Draw these into a texture
				{
					var old_target_fb = Renderer.Context.GetFrameBuffer();
					Renderer.Context.SetFrameBuffer(CompositeCacheFB);
					
					// Disable caching until after we've rendered objects
					// that have changed this frame
					bool AnyObjectsRenderedThisFrame = false;
					Camera cam = Camera.GetActiveCamera();
					// The first argument to World.Render becomes false when the view or projection
					// differs from the previous frame.
					if (CachedRenderingViewMat != cam.View ||
						CachedRenderingProjMat != cam.Projection)
					{
						AnyObjectsRenderedThisFrame = true;
					}
					
					World.Render(!AnyObjectsRenderedThisFrame, true);
					
					// The previous frame buffer is restored before the composite pass, which must
					// draw to the real target.
					Renderer.Context.SetFrameBuffer(old_target_fb);

					// Disable blending and depth testing for the composite draw
					Renderer.Context.Disable(EnableMode.Blend);
					Renderer.Context.Disable(EnableMode.DepthTest);
				}
				
				// Render the composite cached texture into the framebuffer
				{
					Shader.ActiveShader = Shaders.Standard2D;
					Shader.ActiveShader.SetUniform(Shader.ShaderUniform.Texture0, 0, CompositeCache);
					Shader.ActiveShader.SetUniformCol(Shader.ShaderUniform.VertexColourModulate, Colours.White);
					
					var TexCoordTransform = new Vector4(0,0,1,1);
					Shader.ActiveShader.SetUniform(Shader.ShaderUniform.TexCoord0OffsetScale, TexCoordTransform);

					// Draw the sprite
					var matWorld = Matrix4.Scale((DisplayManager.MainDisplayWidth-1), (DisplayManager.MainDisplayHeight-1), 1.0f);
					RenderStateManager.SetWorldMatrix2D(ref matWorld);
					CompositeCachePrim.Render();
					
					// Restore state
					Renderer.Context.Enable(EnableMode.Blend);
					Renderer.Context.Enable(EnableMode.DepthTest);
				}
			}
			else
			{
				// Render the whole scene normally
				World.Render();
			}
		}
		
		public virtual void Render()
		{
			CurrentFullscreenEffectIndex = 0;
			if (ActiveFullscreenEffects.Count > 0)
			{
				ActiveFullscreenEffects[0].Render(RenderMainScene);
			}
			else
			{
				RenderMainScene();
			}
			
			DebugMenu.Render();
			{
				DebugTextManager.Render();
			}
			
			// Redraw flags are cleared only after the whole frame, including the debug overlays,
			// has been drawn.
			World.ClearEntityRedrawFlags();
			
			if (UseCachedRendering)
			{
				Camera cam = Camera.GetActiveCamera();
				// These matrices are compared on the next frame to decide whether the camera
				// moved.
				CachedRenderingViewMat = cam.View;
				CachedRenderingProjMat = cam.Projection;
			}
		}
		
		public void SetupCamera()
		{
			{
				Camera cam = Camera.GetActiveCamera();
				
				if (cam != null)
				{
					var matProj = cam.Projection;
					var matView = cam.View;
					var matWorld = Matrix4.Identity;
					
					// If our orientation is not portrait
					// we need to rotate our camera by that much
					float RotationAngle = DisplayManager.RequiredRenderRotation;
					// The orientation rotation is folded into the projection only when it is
					// non-zero; the view matrix is left as is.
					if (RotationAngle != 0)
					{
						matProj = Matrix4.RotationZ(RotationAngle) * matProj;
					}
					
					RenderStateManager.SetProjectionMatrix(ref matProj);
					RenderStateManager.SetViewMatrix(ref matView);
					RenderStateManager.SetWorldMatrix(ref matWorld);
				}
				
				// 2D transforms are set even when no camera is active, so the debug and 2D passes
				// still have valid matrices.
				RenderStateManager.SetDefault2DTransforms(DisplayManager.MainDisplayWidth, DisplayManager.MainDisplayHeight);
			}
		}
		
		public void EnabledCachedRendering()
		{
			UseCachedRendering = true;
			
			// Build the cached render state
			if (CompositeCache == null)
			{
				CompositeCache = HSTexture.CreateRenderTarget("Composite cache"
					, DisplayManager.MainDisplayWidth, DisplayManager.MainDisplayHeight, PixelFormat.Rgba);
				CompositeCacheDepthBuffer = new DepthBuffer(DisplayManager.MainDisplayWidth, DisplayManager.MainDisplayHeight, PixelFormat.Depth24Stencil8);
				CompositeCacheFB = new FrameBuffer();
				CompositeCacheFB.SetColorTarget(CompositeCache.PSSTexture, 0);
				CompositeCacheFB.SetDepthTarget(CompositeCacheDepthBuffer);
				
				// A 4-vertex strip forms a unit quad; v runs from 1 at y=0 to 0 at y=1, flipping
				// the cached texture vertically.
				CompositeCachePrim = new HSPrimitive(VertexPCT.Format, HSPrimitive.PrimitiveType.TriStrip);
				VertexPCT[] verts = new VertexPCT[4];
				verts[0].Position = new Vector3(0, 0, 0.1f);
				verts[0].Colour = Colours.White;
				verts[0].TexCoords0 = new Vector2(0, 1);
				verts[1].Position = new Vector3(1, 0, 0.1f);
				verts[1].Colour = Colours.White;
				verts[1].TexCoords0 = new Vector2(1, 1);
				verts[2].Position = new Vector3(0, 1, 0.1f);
				verts[2].Colour = Colours.White;
				verts[2].TexCoords0 = new Vector2(0, 0);
				verts[3].Position = new Vector3(1, 1, 0.1f);
				verts[3].Colour = Colours.White;
				verts[3].TexCoords0 = new Vector2(1, 0);
				CompositeCachePrim.SetData(ref verts, 4);
			}
		}
		
		public void DisableCachedRendering()
		{
			UseCachedRendering = false;
		}
		
		public static void QueueNewActiveScene(HSScene new_scene)
		{
			// Only the latest request is kept; it takes effect when HandleQueuedSceneChange runs.
			QueuedScene = new_scene;
		}
		
		public static void HandleQueuedSceneChange()
		{
			if (QueuedScene != null)
			{
				SetActiveScene(QueuedScene);
				QueuedScene = null;
			}
		}
		
		public static void SetActiveScene(HSScene new_scene)
		{
			if (ActiveScene != null)
			{
				// The old scene is deactivated before the new one is activated; null is accepted
				// on both sides.
				ActiveScene.Deactivate();
			}
			ActiveScene = new_scene;
			if (ActiveScene != null)
			{
				ActiveScene.Activate();
			}
		}
		
		public static HSScene GetActiveScene()
		{
			return ActiveScene;
		}
	}
}
