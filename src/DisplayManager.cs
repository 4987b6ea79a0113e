/*
 * Reports display width, height, aspect ratio and render rotation for the current device
 * orientation, all derived from the graphics context's screen size. In the two portrait
 * orientations the screen width and height are swapped, so callers see dimensions that match how
 * the device is held. When the simulator fake-portrait flag is set, the context already has
 * portrait proportions, so the swap and the rotation are both skipped.
 */
using System;
using Sce.PlayStation.Core.Environment;

namespace PSSCommon
{
	public class DisplayManager
	{
		public static bool IsSimulatorFakePortraitMode = false;
		public static bool AutoOrientDisplay = false;
		public enum DeviceOrientation
		{
			Landscape = 0,
			Portrait,
			LandscapeRev,
			PortraitRev,
		}
		
		public static int MainDisplayWidth
		{
			get
			{
				if(IsSimulatorFakePortraitMode)
					return Renderer.Context.Screen.Width;

				// Unknown orientation values fall through to the default branch and are treated
				// like portrait.
				switch(currentOrientation)
				{
					case DeviceOrientation.Landscape:
					case DeviceOrientation.LandscapeRev:
						return Renderer.Context.Screen.Width;
					case DeviceOrientation.Portrait:
					case DeviceOrientation.PortraitRev:
					default:
						return Renderer.Context.Screen.Height;
				}
			}
		}
		
		public static int MainDisplayHeight
		{
			get
			{
				if(IsSimulatorFakePortraitMode)
					return Renderer.Context.Screen.Height;
				
				switch(currentOrientation)
				{
					case DeviceOrientation.Landscape:
					case DeviceOrientation.LandscapeRev:
						return Renderer.Context.Screen.Height;
					case DeviceOrientation.Portrait:
					case DeviceOrientation.PortraitRev:
					default:
						return Renderer.Context.Screen.Width;
				}
			}
		}
		
		public static float MainDisplayAspectRatio
		{
			get
			{
				return ((float)MainDisplayWidth) / ((float)MainDisplayHeight);
			}
		}

		public static float RequiredRenderRotation
		{
			get
			{
				if(IsSimulatorFakePortraitMode)
					return 0.0f;

				// Angles are in radians: Portrait turns by -90 degrees, LandscapeRev by 180 and
				// PortraitRev by +90.
				switch(Orientation)
				{
					case DeviceOrientation.Landscape:
						return 0.0f;
						
					case DeviceOrientation.Portrait:
						return -(float)(Math.PI/2);
						
					case DeviceOrientation.LandscapeRev:
						return (float)Math.PI;
						
					case DeviceOrientation.PortraitRev:
						return (float)(Math.PI/2);
						
					default:
						// Unlike the width and height getters, which fall back to portrait, this
						// throws for any value outside the four orientations.
						throw new ApplicationException("Unknown orientation");
				}
			}
		}
		
		public static int PerceptualDisplayWidth
		{
			get
			{
				// Rescales the pixel width to a 161 DPI equivalent and truncates to int. For
				// example, 960 pixels at 220 DPI gives 702.
				return (int)( ( MainDisplayWidth * 161 ) / SystemParameters.DisplayDpiX);
			}
		}
		
		public static int PerceptualDisplayHeight
		{
			get
			{
				return (int)( ( MainDisplayHeight * 161 ) / SystemParameters.DisplayDpiY);
			}
		}
		
		private static DeviceOrientation currentOrientation = DeviceOrientation.Landscape;
		public static DeviceOrientation Orientation
		{
			get
			{
				return currentOrientation;
			}
			set
			{
				currentOrientation = value;
			}
		}
	}
}
