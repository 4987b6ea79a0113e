// Stand-in for the PSM runtime's input devices (Sce.PlayStation.Core.Input), written from PSSCommon's own calls.
// No device: each returns the last reading fed to it through SetData (none: nothing pressed, no touches, no motion).
using System;
using System.Collections.Generic;

namespace Sce.PlayStation.Core.Input
{
	[Flags]
	public enum GamePadButtons : uint
	{
		Left = 1 << 0, Up = 1 << 1, Right = 1 << 2, Down = 1 << 3,
		Square = 1 << 4, Triangle = 1 << 5, Circle = 1 << 6, Cross = 1 << 7,
		Start = 1 << 8, Select = 1 << 9, L = 1 << 10, R = 1 << 11,
		Enter = 1 << 16, Back = 1 << 17,
	}

	public struct GamePadData
	{
		public bool Skip;
		public GamePadButtons Buttons;
		public GamePadButtons ButtonsDown;
		public GamePadButtons ButtonsUp;
	}

	public static class GamePad
	{
		static GamePadData Reading;
		public static GamePadData GetData(int deviceIndex) { return Reading; }
		public static void SetData(GamePadData data) { Reading = data; }
	}

	public enum TouchStatus { None, Down, Up, Move, Canceled }

	public struct TouchData
	{
		public bool Skip;
		public int ID;
		public TouchStatus Status;
		public float X;		// -0.5 (left) .. 0.5 (right)
		public float Y;		// -0.5 (top) .. 0.5 (bottom)
	}

	public static class Touch
	{
		static List<TouchData> Reading = new List<TouchData>();
		public static List<TouchData> GetData(int deviceIndex) { return new List<TouchData>(Reading); }
		public static void SetData(List<TouchData> data) { Reading = new List<TouchData>(data); }
	}

	public struct MotionData
	{
		public bool Skip;
		public Vector3 Acceleration;
		public Vector3 AngularVelocity;
	}

	public static class Motion
	{
		static MotionData Reading;
		public static MotionData GetData(int deviceIndex) { return Reading; }
		public static void SetData(MotionData data) { Reading = data; }
	}
}
