/*
 * Keeps a camera's world transform, derives its view and projection matrices, and maps points
 * between world space and screen pixels. At most one camera is active at a time; Activate and
 * Deactivate keep a static field and each camera's own flag in step. The view matrix is cached as
 * the inverse of the camera matrix and rebuilt only after Matrix is set. Projection is rebuilt on
 * every read from FOV, the display aspect ratio and the clip planes, so Project and Unproject
 * always use the current display size.
 */
using System;
using Sce.PlayStation.Core;

namespace PSSCommon
{
	public class Camera
	{
		/// <summary>
		/// Activate deactivates the previous holder before storing itself here, so only one camera
		/// has Active set.
		/// </summary>
		private static Camera ActiveCamera = null;

		private Matrix4		CameraMatrix = Matrix4.Identity;
		private Matrix4		ViewMatrix = Matrix4.Identity;
		
		private float		_FOV = 45.0f;
		private bool		ViewMatrixDirty = true;
		private bool		Active = false;
		
		public float NearClipPlane = 0.1f;
		public float FarClipPlane = 1000.0f;
		
		public Camera()
		{
			
		}

		public void Activate()
		{
			if(Active)
				return;
			
			if(ActiveCamera != null)
			{
				ActiveCamera.Deactivate();
			}
			Active = true;
			ActiveCamera = this;
		}
		
		public void Deactivate()
		{
			if(!Active)
				return;
			
			if(ActiveCamera == this)
				ActiveCamera = null;
			Active = false;
		}
		
		public void SetLookAt(Vector3 camera_pos, Vector3 target_pos, Vector3 up)
		{
			Matrix4 m = Matrix4.Identity;
			
			up = up.Normalize();
			// f runs from the target back to the camera and becomes the Z column, so the camera
			// looks along its local negative Z.
			Vector3 f = -(target_pos - camera_pos);
			f = f.Normalize();

			Vector3 s = Vector3.Cross(up, f);
			s = s.Normalize();

			// Rebuilding up from f and s makes the three axes orthogonal even when the given up
			// vector is not perpendicular to the view direction.
			up = Vector3.Cross(f, s);
			up = up.Normalize();
			
			m.ColumnX = new Vector4(s, 0);
			m.ColumnY = new Vector4(up, 0);
			m.ColumnZ = new Vector4(f, 0);
			m.ColumnW = new Vector4(camera_pos, 1);
			
			Matrix = m;
		}
		
		public Vector3 Project(Vector3 point)
		{
			Matrix4 ProjectionViewMatrix = Projection * View;
			Vector4 worldPos = new Vector4(point, 1.0f);
			worldPos = ProjectionViewMatrix.Transform(worldPos);
			
			// A W of zero leaves w at 0, so the result collapses to zero instead of dividing by
			// zero.
			float w = 0;
			if(worldPos.W != 0)
			{
				w = 1.0f / worldPos.W;
			}
			worldPos.X *= w;
			worldPos.Y *= w;
			worldPos.Z *= w;
			
			// Maps device coordinates -1..1 to pixels with Y flipped so 0 is the top. For example,
			// X=0 on a 960 pixel wide display gives 480. Depth is moved from -1..1 into 0..1.
			worldPos.X = ( worldPos.X * 0.5f + 0.5f) * DisplayManager.MainDisplayWidth;
			worldPos.Y = (-worldPos.Y * 0.5f + 0.5f) * DisplayManager.MainDisplayHeight;
			worldPos.Z =   worldPos.Z * 0.5f + 0.5f;
			
			return worldPos.Xyz;
		}
		
		public Vector3 Unproject(Vector3 point)
		{
			Matrix4 InvProjectionViewMatrix = (Projection * View).Inverse();
			
			Vector4 worldPos;
			// Reverses the mapping in Project: pixel X and Y and depth 0..1 go back to -1..1, with
			// Y flipped again.
			worldPos.X = point.X * 2.0f /  DisplayManager.MainDisplayWidth - 1.0f;
			worldPos.Y = -(point.Y * 2.0f /  DisplayManager.MainDisplayHeight - 1.0f);
			worldPos.Z = point.Z * 2.0f - 1.0f;
			worldPos.W = 1;
			worldPos = InvProjectionViewMatrix.Transform(worldPos);
			
			float w = 0;
			if(worldPos.W != 0)
			{
				w = 1.0f / worldPos.W;
			}
			worldPos.X *= w;
			worldPos.Y *= w;
			worldPos.Z *= w;
			
			return worldPos.Xyz;
		}
		
		public Matrix4 Matrix
		{
			get
			{
				return CameraMatrix;
			}
			set
			{
				CameraMatrix = value;
				ViewMatrixDirty = true;
			}
		}
		
		public Matrix4 View
		{
			get
			{
				if(ViewMatrixDirty)
				{
					// Inverted lazily, once per change of the camera matrix, and not on every
					// read.
					ViewMatrix = CameraMatrix.Inverse();
					ViewMatrixDirty = false;
				}
				return ViewMatrix;
			}
		}
		
		public Matrix4 Projection
		{
			get
			{
				return Matrix4.Perspective(Utils.Deg2Rad(FOV), DisplayManager.MainDisplayAspectRatio, NearClipPlane, FarClipPlane);
			}
		}
		
		static public Camera GetActiveCamera()
		{
			return ActiveCamera;
		}
		
		public float FOV
		{
			get
			{
				return _FOV;
			}
			set
			{
				if(	DisplayManager.MainDisplayAspectRatio > 1.0f &&
				   	DisplayManager.MainDisplayAspectRatio < 1.7647059f)
				{
					// On displays wider than square but narrower than about 1.76, the stored angle
					// is widened by the ratio. For example, a 1.6 aspect display turns 45 into
					// about 49.6. The getter then returns this adjusted value, and any other
					// aspect ratio stores the value unchanged.
					_FOV = value * (1.7647059f /  DisplayManager.MainDisplayAspectRatio);
				}
				else
				{
					_FOV = value;
				}
			}
		}
	}
}
