/*
 * A screen-space actor that draws solid bars along the display edges, letterboxing or pillarboxing
 * the image to a chosen aspect ratio. BarsForAspectRatio measures the main display and returns
 * either side bars or top and bottom bars. Render draws each bar with a positive size as an
 * untextured quad, and the sort key stays fixed at -100000.
 */
using Sce.PlayStation.Core;

namespace PSSCommon
{
	public class WidescreenBars : Actor
	{
		public uint colour = 0xff000000;
		public float leftBar = 0.0f;
		public float rightBar = 0.0f;
		public float topBar = 0.0f;
		public float bottomBar = 0.0f;
		
		public WidescreenBars( float leftWidth, float rightWidth, float topHeight, float bottomHeight )
		{
			leftBar = leftWidth;
			rightBar = rightWidth;
			topBar = topHeight;
			bottomBar = bottomHeight;
			// Set here and again in UpdateRenderSortKey, so refreshing the sort key leaves it at
			// this value.
			RenderSortKey = -100000.0f;
		}

		public override void UpdateRenderSortKey()
		{
			RenderSortKey = -100000.0f;
		}

		public static WidescreenBars BarsForAspectRatio( float desiredWidth, float desiredHeight )
		{
			var desired = desiredWidth / desiredHeight;
			var current = (float)DisplayManager.MainDisplayWidth / (float)DisplayManager.MainDisplayHeight;
			// For a 960 by 544 display, a 4:3 request leaves 960 - 544 * 1.333 = 234.7 pixels,
			// about 117.3 per side bar. A 2.35:1 request takes the other branch and leaves 544 -
			// 960 / 2.35 = 135.5, about 67.7 per top and bottom bar. Equal ratios also take that
			// branch and give zero-size bars.
			if ( desired < current )
			{
				var extra = DisplayManager.MainDisplayWidth - (DisplayManager.MainDisplayHeight * desired);
				return new WidescreenBars( extra * 0.5f, extra * 0.5f, 0.0f, 0.0f );
			}
			else
			{
				var extra = DisplayManager.MainDisplayHeight - (DisplayManager.MainDisplayWidth / desired);
				return new WidescreenBars( 0.0f, 0.0f, extra * 0.5f, extra * 0.5f );
			}
		}

		public override void GetRenderBounds( out Vector3 min, out Vector3 max, out bool coversEntireScreen, out bool boundsAre2D )
		{
			min = Vector3.Zero;
			max = Vector3.Zero;
			coversEntireScreen = true;
			boundsAre2D = false;
		}

		public override void Render()
		{
			// kind of rough as we're not using relative screen sizing here
			base.Render();
			// Top and bottom bars span the full width and side bars span the full height, so with
			// both kinds set the corners are drawn twice.
			if( leftBar > 0.0f )
			{
				DrawingTools.Draw2DQuadNoTex( new Vector3( 0.0f, 0.0f, 0.1f ), new Vector2(  leftBar, DisplayManager.MainDisplayHeight ), colour );
			}
			if( rightBar > 0.0f )
			{
				DrawingTools.Draw2DQuadNoTex( new Vector3( DisplayManager.MainDisplayWidth - rightBar, 0.0f, 0.1f ), new Vector2( rightBar, DisplayManager.MainDisplayHeight ), colour );
			}
			if( topBar > 0.0f )
			{
				DrawingTools.Draw2DQuadNoTex( new Vector3( 0.0f, 0.0f, 0.1f ), new Vector2( DisplayManager.MainDisplayWidth, topBar ), colour );
			}
			if( bottomBar > 0.0f )
			{
				DrawingTools.Draw2DQuadNoTex( new Vector3( 0.0f, DisplayManager.MainDisplayHeight - bottomBar, 0.1f ), new Vector2( DisplayManager.MainDisplayWidth, bottomBar ), colour );
			}
		}
	}
}
