// Stand-in for the PSM runtime's Matrix4 (Sce.PlayStation.Core), written from PSSCommon's own calls.
// Column vectors: Transform(v) is M*v, ColumnX..ColumnZ hold the basis and ColumnW the translation, A * B applies B first.
// The maths is handed on to System.Numerics, whose row-vector matrix is this one's transpose.
using System;
using N = System.Numerics;

namespace Sce.PlayStation.Core
{
	public struct Matrix4
	{
		private N.Matrix4x4 m;	// row i holds column i of this matrix

		private Matrix4(N.Matrix4x4 rows) { m = rows; }

		public static Matrix4 Identity { get { return new Matrix4(N.Matrix4x4.Identity); } }

		private static Matrix4 FromColumns(Vector4 x, Vector4 y, Vector4 z, Vector4 w)
		{
			return new Matrix4(new N.Matrix4x4(x.X, x.Y, x.Z, x.W, y.X, y.Y, y.Z, y.W, z.X, z.Y, z.Z, z.W, w.X, w.Y, w.Z, w.W));
		}

		public Vector4 ColumnX { get { return new Vector4(m.M11, m.M12, m.M13, m.M14); } set { m.M11 = value.X; m.M12 = value.Y; m.M13 = value.Z; m.M14 = value.W; } }
		public Vector4 ColumnY { get { return new Vector4(m.M21, m.M22, m.M23, m.M24); } set { m.M21 = value.X; m.M22 = value.Y; m.M23 = value.Z; m.M24 = value.W; } }
		public Vector4 ColumnZ { get { return new Vector4(m.M31, m.M32, m.M33, m.M34); } set { m.M31 = value.X; m.M32 = value.Y; m.M33 = value.Z; m.M34 = value.W; } }
		public Vector4 ColumnW { get { return new Vector4(m.M41, m.M42, m.M43, m.M44); } set { m.M41 = value.X; m.M42 = value.Y; m.M43 = value.Z; m.M44 = value.W; } }
		public Vector4 RowX { get { return new Vector4(m.M11, m.M21, m.M31, m.M41); } }
		public Vector4 RowY { get { return new Vector4(m.M12, m.M22, m.M32, m.M42); } }
		public Vector4 RowZ { get { return new Vector4(m.M13, m.M23, m.M33, m.M43); } }

		public Vector4 Transform(Vector4 v)
		{
			N.Vector4 r = N.Vector4.Transform(new N.Vector4(v.X, v.Y, v.Z, v.W), m);
			return new Vector4(r.X, r.Y, r.Z, r.W);
		}
		public Vector3 TransformPoint(Vector3 v) { return Transform(new Vector4(v, 1)).Xyz; }
		public Vector3 TransformVector(Vector3 v) { return Transform(new Vector4(v, 0)).Xyz; }

		public Matrix4 Inverse()
		{
			N.Matrix4x4 inv;
			N.Matrix4x4.Invert(m, out inv);
			return new Matrix4(inv);
		}
		public Matrix4 Transpose() { return new Matrix4(N.Matrix4x4.Transpose(m)); }

		public static Matrix4 operator *(Matrix4 a, Matrix4 b) { return new Matrix4(b.m * a.m); }
		public static bool operator ==(Matrix4 a, Matrix4 b) { return a.m == b.m; }
		public static bool operator !=(Matrix4 a, Matrix4 b) { return a.m != b.m; }
		public override bool Equals(object o) { return o is Matrix4 && this == (Matrix4)o; }
		public override int GetHashCode() { return m.GetHashCode(); }

		public static Matrix4 Translation(Vector3 t) { return new Matrix4(N.Matrix4x4.CreateTranslation(t.X, t.Y, t.Z)); }
		public static Matrix4 Scale(Vector3 s) { return Scale(s.X, s.Y, s.Z); }
		public static Matrix4 Scale(float x, float y, float z) { return new Matrix4(N.Matrix4x4.CreateScale(x, y, z)); }
		public static Matrix4 RotationZ(float angle) { return new Matrix4(N.Matrix4x4.CreateRotationZ(angle)); }

		// Euler rotations in radians, applied in the order the name gives (RotationXyz turns about X first)
		public static Matrix4 RotationXyz(Vector3 r) { return Rotation("xyz", r); }
		public static Matrix4 RotationXzy(Vector3 r) { return Rotation("xzy", r); }
		public static Matrix4 RotationYxz(Vector3 r) { return Rotation("yxz", r); }
		public static Matrix4 RotationYzx(Vector3 r) { return Rotation("yzx", r); }
		public static Matrix4 RotationZxy(Vector3 r) { return Rotation("zxy", r); }
		public static Matrix4 RotationZyx(Vector3 r) { return Rotation("zyx", r); }

		private static Matrix4 Rotation(string order, Vector3 r)
		{
			N.Matrix4x4 result = N.Matrix4x4.Identity;
			foreach (char axis in order)
			{
				if (axis == 'x') result = result * N.Matrix4x4.CreateRotationX(r.X);
				else if (axis == 'y') result = result * N.Matrix4x4.CreateRotationY(r.Y);
				else result = result * N.Matrix4x4.CreateRotationZ(r.Z);
			}
			return new Matrix4(result);
		}

		// OpenGL-style projection, depth -1..1
		public static Matrix4 Perspective(float fovy, float aspect, float near, float far)
		{
			float f = 1.0f / (float)Math.Tan(fovy * 0.5f);
			return FromColumns(new Vector4(f / aspect, 0, 0, 0), new Vector4(0, f, 0, 0),
			                   new Vector4(0, 0, (far + near) / (near - far), -1), new Vector4(0, 0, 2 * far * near / (near - far), 0));
		}

		public static Matrix4 Ortho(float left, float right, float bottom, float top, float near, float far)
		{
			return FromColumns(new Vector4(2 / (right - left), 0, 0, 0), new Vector4(0, 2 / (top - bottom), 0, 0),
			                   new Vector4(0, 0, -2 / (far - near), 0),
			                   new Vector4(-(right + left) / (right - left), -(top + bottom) / (top - bottom), -(far + near) / (far - near), 1));
		}

		// A world matrix at eye facing away from target, built as Camera.SetLookAt builds a camera matrix
		public static Matrix4 LookAt(Vector3 eye, Vector3 target, Vector3 up)
		{
			Vector3 f = (eye - target).Normalize();
			Vector3 s = up.Cross(f).Normalize();
			return FromColumns(new Vector4(s, 0), new Vector4(f.Cross(s).Normalize(), 0), new Vector4(f, 0), new Vector4(eye, 1));
		}

		public override string ToString() { return m.ToString(); }
	}
}
