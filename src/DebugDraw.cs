/*
 * Queues debug text for one frame at a time and draws it, with a debug-menu label that slides in
 * on the same queue. DebugMenu holds a tree of named items under Root and adds its title through
 * DebugTextManager.AddText whenever Visibility is above a small threshold. DebugTextManager.Init
 * must run before AddText, because AddText builds TextObjects with the font that Init creates.
 * Text must be added again every frame: Render draws and clears the queue, then disposes any
 * cached TextObject that no entry used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core.Imaging;
using Sce.PlayStation.Core.Input;

namespace PSSCommon
{
public class DebugMenu
{
	public class Item
	{
		public string		Name = "";

		public Item( string name )
		{
			this.Name = name;
		}
	}
	/// <summary>
	/// A node that holds child items; CurrentMenu starts out pointing at Root.
	/// </summary>
	public class Menu : Item
	{
		public List<Item>	Items = new List<Item>();

		public Menu( string name ) : base( name )
		{
		}
	}
	public class Button : Item
	{
		public Button( string name ) : base( name )
		{
		}
	}
	public class Checkbox : Item
	{
		private bool	Checked = false;

		public Checkbox( string name ) : base( name )
		{
		}
	}
	public class Slider : Item
	{
		private float	Min = 0.0f;
		private float	Max = 1.0f;
		private float	Value = 0.0f;

		public Slider( string name ) : base( name )
		{
		}
	}

	public static Menu				Root = new Menu( "Root" );
	private static Menu				CurrentMenu = Root;

		
	/// <summary>
	/// Visibility is a 0 to 1 fraction that controls both whether the menu draws and how far it
	/// slides.
	/// </summary>
	private static float		Visibility = 0.0f;
	private static bool			WantToBeVisible = false;
	
	public static void Init()
	{
	}

	public static void Update()
	{
	}
	
	public static bool IsActive()
	{
		// This is used by the game to early out if it doesn't need to call DebugDraw functions at all
		return Visibility > 0.01f;
	}

	public static void Render()
	{
		if( Visibility <= 0.001f )
		{
			return;
		}
		
		// The label slides with Visibility: at 1.0 it sits at y = 16, at 0.5 it is pushed down by
		// half the display height, and near 0 it is almost a full screen lower.
		DebugTextManager.AddText( 16, 16 + (int)((1.0f - Visibility) * DisplayManager.MainDisplayHeight), "Debug menu", Colours.White );
	}
}

public class DebugTextManager
{
	private class Entry
	{
		public int			X;
		public int			Y;
		public uint			Colour;
		public TextObject	TextObj;
		public bool			Alive = true;
	}
	
	private static List<Entry>							Entries = new List<Entry>();
	private static Font									DebugFont;
	
	private static Dictionary<string, TextObject>		TextObjectCache = new Dictionary<string, TextObject>();
	
	public static void Init()
	{
		DebugFont = new Font( FontAlias.System, 24, FontStyle.Regular );
	}
	
	public static void Render()
	{
		if( Entries.Count == 0 && TextObjectCache.Count == 0 )
		{
			return;
		}

		// The hash set is compiled every frame; a bit wasteful, but the list of text objects probably won't get too long
		HashSet<string>	remove_hs = new HashSet<string>( TextObjectCache.Keys );

		// Each entry drawn this frame strikes its message from the removal set, so only cached
		// objects unused this frame remain; for example, if one frame adds "A" and "B" and the
		// next adds only "A", then "B" is disposed.
		foreach( Entry e in Entries )
		{
			e.TextObj.Render( new Vector3( e.X, e.Y, 0.1f ), e.Colour, 1.0f );
			remove_hs.Remove( e.TextObj.Message );
		}

		Entries.Clear();

		foreach( string s in remove_hs )
		{
			TextObjectCache[s].Dispose();
			TextObjectCache.Remove( s );
		}
	}
	
	public static void AddText( int x, int y, string message, uint colour )
	{
		Entry	e = new Entry();
		e.X = x;
		e.Y = y;
		e.Colour = colour;

		// A repeated message, in the same frame or a later one, reuses the one cached TextObject.
		if( !TextObjectCache.TryGetValue( message, out e.TextObj) )
		{
			TextObject	n = new TextObject( DebugFont, message );
			TextObjectCache.Add( message, n );
			e.TextObj = n;
		}
		
		Entries.Add( e );
	}

	public static void AddText( Vector3 pos, string message, uint colour )
	{
		Vector3	v = Camera.GetActiveCamera().Project( pos );
		// The projected point is clamped so text keeps a 32-pixel margin at the right and bottom
		// edges; with a display 960 wide, an X of 1000 becomes 928.
		v.X = Math.Max( 0.0f, Math.Min( v.X, (float)DisplayManager.MainDisplayWidth - 32.0f ) );
		v.Y = Math.Max( 0.0f, Math.Min( v.Y, (float)DisplayManager.MainDisplayHeight - 32.0f ) );
		AddText( (int)v.X, (int)v.Y, message, colour );
	}
}

} // namespace PSSCommon
