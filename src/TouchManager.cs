/*
 * Turns each frame's raw touch data into a list of tracked touches in display pixels. Update first
 * marks every known touch inactive and not new. For each touch still down, it converts the
 * position for the current orientation and matches it to a known touch by ID, or adds a new one.
 * Touches not seen in the frame are then removed. The two hit tests read the list as the last
 * Update left it.
 */
using System;
using System.Collections.Generic;
using Sce.PlayStation.Core.Input;
using Sce.PlayStation.Core;

namespace PSSCommon
{
	public class TouchManager
	{
		public static List<Touch> ActiveTouches = new List<Touch>();
		
		public class Touch
		{
			public Vector2	LastPosition;
			public Vector2	Position;
			public Vector2	InitialPosition;
			public int		ID;
			public bool		Active;
			public bool		New;
		}
		
		public static void Update(List<TouchData> touch_data)
		{
			foreach(var t in ActiveTouches)
			{
				t.Active = false;
				t.New = false;
			}

			Vector2 screen_size = new Vector2(DisplayManager.MainDisplayWidth, DisplayManager.MainDisplayHeight);

			foreach(TouchData d in touch_data)
			{
				if(d.Skip)
					continue;

				// Lifted and canceled touches are skipped, so they stay inactive and are dropped
				// by the RemoveAll at the end.
				if(d.Status == TouchStatus.Up || d.Status == TouchStatus.Canceled)
					continue;
				
				DisplayManager.DeviceOrientation orientation = DisplayManager.Orientation;
				if(DisplayManager.IsSimulatorFakePortraitMode)
					orientation = DisplayManager.DeviceOrientation.Landscape;

				Vector2 p=new Vector2();
				switch(orientation)
				{
					case DisplayManager.DeviceOrientation.Landscape:
					{
						// The code treats raw X and Y as centred on zero: adding 0.5 and scaling
						// gives pixels. For example, X 0.25 on a 960 wide display gives 720.
						p = new Vector2(d.X + 0.5f, d.Y + 0.5f) * screen_size;
						break;
					}
					case DisplayManager.DeviceOrientation.LandscapeRev:
					{
						p = new Vector2(-d.X + 0.5f, -d.Y + 0.5f) * screen_size;
						break;
					}
					case DisplayManager.DeviceOrientation.Portrait:
					{
						// Portrait swaps the axes: raw Y gives screen X and negated raw X gives
						// screen Y, scaled by the already swapped display size.
						p = new Vector2(d.Y + 0.5f, -d.X + 0.5f) * screen_size;
						break;
					}
					case DisplayManager.DeviceOrientation.PortraitRev:
					{
						p = new Vector2(-d.Y + 0.5f, d.X + 0.5f) * screen_size;
						break;
					}
					default:
						throw new Exception("Unknown orientation");
				}
				
				Touch match = null;

				foreach(Touch t in ActiveTouches)
				{
					if(d.ID != t.ID)
						continue;
					match = t;
					break;
				}
				
				if(match == null)
				{
					match = new Touch();
					
					// New is true only in the frame the touch first appears, because the next
					// Update clears it.
					match.New = true;
					match.Active = true;
					match.InitialPosition = p;
					match.LastPosition = p;
					match.Position = p;
					match.ID = d.ID;
					
					ActiveTouches.Add(match);
				}
				else
				{
					match.Active = true;
					// LastPosition keeps the previous frame's position, so the difference is the
					// movement over one frame.
					match.LastPosition = match.Position;
					match.Position = p;
				}
			}

			ActiveTouches.RemoveAll(x => x.Active == false);
		}
		
		public static bool IsPointBeingTouched(Vector2 min_bounds, Vector2 max_bounds)
		{
			foreach(var t in ActiveTouches)
			{
				// The minimum bound is inclusive and the maximum exclusive.
				if(t.Position.X < min_bounds.X || t.Position.Y < min_bounds.Y)
					continue;
				if(t.Position.X >= max_bounds.X || t.Position.Y >= max_bounds.Y)
					continue;

				return true;
			}
			return false;
		}
		
		public static bool WasPointPressed(Vector2 min_bounds, Vector2 max_bounds)
		{
			foreach(var t in ActiveTouches)
			{
				if(t.Position.X < min_bounds.X || t.Position.Y < min_bounds.Y)
					continue;
				if(t.Position.X >= max_bounds.X || t.Position.Y >= max_bounds.Y)
					continue;
				
				// True only for a touch that both started this frame and lies inside the bounds.
				if(t.New)
				{
					return true;
				}
			}
			return false;
		}
	}
}
