// Stand-in for the PSM runtime's vector types (Sce.PlayStation.Core), written from PSSCommon's own calls.
// Real maths on public float fields; only the members the library uses.
using System;

namespace Sce.PlayStation.Core
{
	public struct Vector2
	{
		public float X, Y;

		public Vector2(float x, float y) { X = x; Y = y; }

		public static readonly Vector2 Zero = new Vector2(0, 0);
		public static readonly Vector2 One = new Vector2(1, 1);

		public Vector3 Xy0 { get { return new Vector3(X, Y, 0); } }

		public float Dot(Vector2 v) { return X * v.X + Y * v.Y; }
		public float LengthSquared() { return Dot(this); }

		public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.X + b.X, a.Y + b.Y); }
		public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.X - b.X, a.Y - b.Y); }
		public static Vector2 operator -(Vector2 a) { return new Vector2(-a.X, -a.Y); }
		public static Vector2 operator *(Vector2 a, Vector2 b) { return new Vector2(a.X * b.X, a.Y * b.Y); }
		public static Vector2 operator *(Vector2 a, float s) { return new Vector2(a.X * s, a.Y * s); }
		public static Vector2 operator *(float s, Vector2 a) { return a * s; }

		public override string ToString() { return "(" + X + "," + Y + ")"; }
	}

	public struct Vector3
	{
		public float X, Y, Z;

		public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
		public Vector3(Vector2 xy, float z) { X = xy.X; Y = xy.Y; Z = z; }

		public static readonly Vector3 Zero = new Vector3(0, 0, 0);
		public static readonly Vector3 One = new Vector3(1, 1, 1);
		public static readonly Vector3 UnitX = new Vector3(1, 0, 0);
		public static readonly Vector3 UnitY = new Vector3(0, 1, 0);
		public static readonly Vector3 UnitZ = new Vector3(0, 0, 1);

		public Vector2 Xy { get { return new Vector2(X, Y); } }
		public Vector4 Xyz0 { get { return new Vector4(X, Y, Z, 0); } }

		public float Dot(Vector3 v) { return X * v.X + Y * v.Y + Z * v.Z; }
		public Vector3 Cross(Vector3 v) { return new Vector3(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X); }
		public static float Dot(Vector3 a, Vector3 b) { return a.Dot(b); }
		public static Vector3 Cross(Vector3 a, Vector3 b) { return a.Cross(b); }
		public float LengthSquared() { return Dot(this); }
		public float Length() { return (float)Math.Sqrt(LengthSquared()); }
		public Vector3 Normalize() { return this * (1.0f / Length()); }

		public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
		public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
		public static Vector3 operator -(Vector3 a) { return new Vector3(-a.X, -a.Y, -a.Z); }
		public static Vector3 operator *(Vector3 a, Vector3 b) { return new Vector3(a.X * b.X, a.Y * b.Y, a.Z * b.Z); }
		public static Vector3 operator *(Vector3 a, float s) { return new Vector3(a.X * s, a.Y * s, a.Z * s); }
		public static Vector3 operator *(float s, Vector3 a) { return a * s; }

		public override string ToString() { return "(" + X + "," + Y + "," + Z + ")"; }
	}

	public struct Vector4
	{
		public float X, Y, Z, W;

		public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
		public Vector4(Vector3 xyz, float w) { X = xyz.X; Y = xyz.Y; Z = xyz.Z; W = w; }
		public Vector4(Vector2 xy, Vector2 zw) { X = xy.X; Y = xy.Y; Z = zw.X; W = zw.Y; }
		public Vector4(Vector2 xy, float z, float w) { X = xy.X; Y = xy.Y; Z = z; W = w; }

		public static readonly Vector4 UnitX = new Vector4(1, 0, 0, 0);
		public static readonly Vector4 UnitW = new Vector4(0, 0, 0, 1);

		public Vector3 Xyz { get { return new Vector3(X, Y, Z); } }
		public Vector2 Xy { get { return new Vector2(X, Y); } }
		public Vector2 Zw { get { return new Vector2(Z, W); } }
		public Vector2 Zy { get { return new Vector2(Z, Y); } }
		public Vector2 Xw { get { return new Vector2(X, W); } }

		public float Dot(Vector4 v) { return X * v.X + Y * v.Y + Z * v.Z + W * v.W; }
		public float LengthSquared() { return Dot(this); }
		public Vector4 Normalize() { return this * (1.0f / (float)Math.Sqrt(LengthSquared())); }

		public static Vector4 operator *(Vector4 a, float s) { return new Vector4(a.X * s, a.Y * s, a.Z * s, a.W * s); }

		public override string ToString() { return "(" + X + "," + Y + "," + Z + "," + W + ")"; }
	}
}
