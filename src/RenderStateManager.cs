/*
 * Holds a 3D projection, view and world matrix plus a separate 2D view and world pair, and uploads
 * them to the active shader. Setters only store a matrix and raise one shared dirty flag.
 * UpdateState then combines the matrices into just the uniforms the active shader declares, and
 * clears the flag. InvalidateAllCachedState marks the flag dirty and also clears the active
 * shader. The remaining methods are thin wrappers that set depth, blending, line width and texture
 * coordinate state on the graphics context.
 */
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;

namespace PSSCommon
{
	public class RenderStateManager
	{
		private static Matrix4	ProjectionMatrix = Matrix4.Identity;
		private static Matrix4	ViewMatrix = Matrix4.Identity;
		private static Matrix4	WorldMatrix = Matrix4.Identity;

		private static Matrix4	ViewMatrix2D = Matrix4.Identity;
		private static Matrix4	WorldMatrix2D = Matrix4.Identity;

		/// <summary>
		/// One flag covers every matrix, so changing any one of them re-uploads all of them. It
		/// starts true so the first UpdateState with a shader uploads everything.
		/// </summary>
		private static bool 	StateDirty = true;
		
		public static void InvalidateAllCachedState()
		{
			MarkStateDirty();
			
			Shader.ActiveShader = null;
		}
		
		public static void UpdateState()
		{
			if(!StateDirty)
				return;

			Shader shader = Shader.ActiveShader;
			// Returning here leaves the flag set, so the upload happens on the first call after a
			// shader becomes active.
			if(shader == null)
			{
				return;
			}
			
			if(shader.HasUniform(Shader.ShaderUniform.ProjectionViewWorldMat))
			{
				// With this order a vertex is transformed by world first, then view, then
				// projection.
				Matrix4 pvw_matrix = ProjectionMatrix * ViewMatrix * WorldMatrix;
				shader.SetUniform(Shader.ShaderUniform.ProjectionViewWorldMat, ref pvw_matrix);
			}

			if(shader.HasUniform(Shader.ShaderUniform.InvViewWorldMat))
			{
				// The inverse of view times world maps view space back into the object's local
				// space.
				Matrix4 world_view_inv_matrix = (ViewMatrix*WorldMatrix).Inverse();
				shader.SetUniform(Shader.ShaderUniform.InvViewWorldMat, ref world_view_inv_matrix);
			}

			if(shader.HasUniform(Shader.ShaderUniform.ViewWorld2DMat))
			{
				Matrix4 vw2d_matrix = ViewMatrix2D*WorldMatrix2D;
				shader.SetUniform(Shader.ShaderUniform.ViewWorld2DMat, ref vw2d_matrix);
			}

			if(shader.HasUniform(Shader.ShaderUniform.WorldMat))
			{
				shader.SetUniform(Shader.ShaderUniform.WorldMat, ref WorldMatrix);
			}

			if(shader.HasUniform(Shader.ShaderUniform.World2DMat))
			{
				shader.SetUniform(Shader.ShaderUniform.World2DMat, ref WorldMatrix2D);
			}
			
			if(shader.HasUniform(Shader.ShaderUniform.LocalCameraPos))
			{
				Matrix4 world_view_inv_matrix = (ViewMatrix*WorldMatrix).Inverse();
				// Sending the view-space origin, where the camera sits, through that inverse gives
				// the camera position in the object's local space.
				Vector3 local_camera_pos = world_view_inv_matrix.TransformPoint(Vector3.Zero);
				shader.SetUniform(Shader.ShaderUniform.LocalCameraPos, local_camera_pos);
			}

			// Cleared only after the upload, so later calls do nothing until a setter or
			// MarkStateDirty runs again.
			StateDirty = false;
			return;
		}
		
		public static void MarkStateDirty()
		{
			StateDirty = true;
		}
		
		public static void SetProjectionMatrix(ref Matrix4 matrix)
		{
			ProjectionMatrix = matrix;
			StateDirty = true;
		}
		
		public static void SetViewMatrix(ref Matrix4 matrix)
		{
			ViewMatrix = matrix;
			StateDirty = true;
		}
		
		public static void SetWorldMatrix(ref Matrix4 matrix)
		{
			WorldMatrix = matrix;
			StateDirty = true;
		}

		public static void SetViewMatrix2D(ref Matrix4 matrix)
		{
			ViewMatrix2D = matrix;
			StateDirty = true;
		}
		
		public static void SetWorldMatrix2D(ref Matrix4 matrix)
		{
			WorldMatrix2D = matrix;
			StateDirty = true;
		}
		
		public static Matrix4 GetProjectionMatrix()
		{
			return ProjectionMatrix;
		}
		
		public static Matrix4 GetViewMatrix()
		{
			return ViewMatrix;
		}
		
		public static Matrix4 GetWorldMatrix()
		{
			return WorldMatrix;
		}

		public static Matrix4 GetViewMatrix2D()
		{
			return ViewMatrix2D;
		}
		
		public static Matrix4 GetWorldMatrix2D()
		{
			return WorldMatrix2D;
		}
		
		public static void SetDefault2DTransforms(int width, int height)
		{
			// Builds an orthographic mapping with bottom and top swapped, so pixel 0,0 is the top
			// left. For example, a 960x544 display spans 0..959 by 0..543.
			Matrix4 view = Matrix4.Ortho(0.0f, width - 1, height - 1, 0.0f, 0.0f, -1.0f);
			Matrix4 world = Matrix4.Identity;
			
			var rotation = DisplayManager.RequiredRenderRotation;
			if(rotation != 0.0f)
			{
				// The rotation is multiplied in after the projection, so it turns the finished
				// output for portrait and reversed orientations.
				view = Matrix4.RotationZ(rotation) * view;
			}
			
			SetViewMatrix2D(ref view);
			SetWorldMatrix2D(ref world);
		}

		public static void SetDefaultState()
		{
			Renderer.Context.Enable(EnableMode.DepthTest);
			Renderer.Context.Enable(EnableMode.Blend);
			// Standard alpha blending, source times alpha plus destination times one minus alpha;
			// SetNormalBlending uses the same setting.
			Renderer.Context.SetBlendFunc(BlendFuncMode.Add, BlendFuncFactor.SrcAlpha, BlendFuncFactor.OneMinusSrcAlpha);
			Renderer.Context.SetDepthFunc(DepthFuncMode.LEqual, true);
		}

		public static void EnableForceZWrite()
		{
			// Every fragment passes the depth test and still writes depth, so later draws
			// overwrite the depth buffer regardless of distance.
			Renderer.Context.SetDepthFunc(DepthFuncMode.Always, true);	
		}

		public static void DisableForceZWrite()
		{
			Renderer.Context.SetDepthFunc(DepthFuncMode.LEqual, true);	
		}	

		public static void SetDepthWrite(bool enable)
		{
			// Keeps the LEqual comparison and only switches depth writes on or off.
			Renderer.Context.SetDepthFunc(DepthFuncMode.LEqual, enable);	
		}

		public static void DisableDepthTest()
		{
			Renderer.Context.Disable(EnableMode.DepthTest);
		}

		public static void EnableDepthTest()
		{
			Renderer.Context.Enable(EnableMode.DepthTest);
		}

		public static void SetAdditiveBlending()
		{
			// Additive blending: the source times its alpha is added to the destination without
			// darkening it.
			Renderer.Context.SetBlendFunc(BlendFuncMode.Add, BlendFuncFactor.SrcAlpha, BlendFuncFactor.One);
		}
		
		public static void SetNormalBlending()
		{
			Renderer.Context.SetBlendFunc(BlendFuncMode.Add, BlendFuncFactor.SrcAlpha, BlendFuncFactor.OneMinusSrcAlpha);
		}

		public static void SetNoTextureTransforms()
		{
			// Sets offset 0,0 and scale 1,1. It dereferences the active shader, so one must be set
			// before calling.
			Shader.ActiveShader.SetUniform(Shader.ShaderUniform.TexCoord0OffsetScale, new Vector4(0.0f, 0.0f, 1.0f, 1.0f));
		}
		
		public static void SetLineWidth(float width)
		{
			Renderer.Context.SetLineWidth(width);
		}
	}
}
