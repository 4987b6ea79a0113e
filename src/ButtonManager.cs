/*
 * Polls gamepad 0 once per Update and stores three masks: buttons held, buttons that went down
 * this poll, and buttons that came up this poll. A skipped read or any exception clears all three,
 * so every query then reports false. The query methods test bits in those masks.
 */
using System;
using Sce.PlayStation.Core.Input;
using Sce.PlayStation.Core;

namespace PSSCommon
{
	public class ButtonManager
	{
		/// <summary>
		/// The named values reuse the GamePadButtons bits, which lets Update cast the pad's masks
		/// straight to this type.
		/// </summary>
		[Flags]
		public enum Buttons : uint
		{
			Left = (uint)GamePadButtons.Left,
			Up = (uint)GamePadButtons.Up,
			Right = (uint)GamePadButtons.Right,
			Down = (uint)GamePadButtons.Down,
			
			Square = (uint)GamePadButtons.Square,
			Triangle = (uint)GamePadButtons.Triangle,
			
			Circle = (uint)GamePadButtons.Circle,
			Cross = (uint)GamePadButtons.Cross,
			
			Start = (uint)GamePadButtons.Start,
			Select = (uint)GamePadButtons.Select,
			
			L = (uint)GamePadButtons.L,
			R = (uint)GamePadButtons.R,
			
			Enter = 65536,
			Back = 131072,
		};
		
		
		public static Buttons PressedButtons;
		public static Buttons DownButtons;
		public static Buttons UpButtons;
		
		public static void Update()
		{
			try
			{
				var padData = GamePad.GetData(0);
				if(padData.Skip == true)
				{
					PressedButtons = 0;
					DownButtons = 0;
					UpButtons = 0;
				}
				else
				{
					PressedButtons = (Buttons)padData.Buttons;
					DownButtons = (Buttons)padData.ButtonsDown;
					UpButtons = (Buttons)padData.ButtonsUp;
				}
			}
			catch(Exception)
			{
				PressedButtons = 0;
				DownButtons = 0;
				UpButtons = 0;
			}
		}
		
		public static bool IsButtonPressed(Buttons button)
		{
			// A combined argument tests for any of its bits, e.g. Left|Right is true if either is
			// held.
			return (PressedButtons & button) != 0;
		}

		public static bool WasButtonPressed(Buttons button)
		{
			return (DownButtons & button) != 0;
		}

		public static bool WasButtonReleased(Buttons button)
		{
			return (UpButtons & button) != 0;
		}
	}
}
