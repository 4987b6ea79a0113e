/*
 * Rotates through a fixed ring of HSPrimitive buffers, so each new vertex upload goes into a
 * different buffer from the one drawn last. Each SetData advances ActiveBuffer, wrapping to 0, and
 * uploads there; Render then draws whichever buffer was filled most recently.
 */
using System;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;

namespace PSSCommon
{
public class HSDynamicPrimitive : IDisposable
{
	public void Dispose()
	{
		for( int i = 0; i < NumBuffers; i++ )
		{
			if( Prim[i] != null )
			{
				Prim[i].Dispose();
				// Nulling the slot lets a repeated Dispose skip it.
				Prim[i] = null;
			}
		}
	}

	private int				NumBuffers;
	private HSPrimitive[]	Prim;
	
	private int				ActiveBuffer = 0;
	
	public HSDynamicPrimitive( HSVertexFormat format, HSPrimitive.PrimitiveType type )
	{
		NumBuffers = 2;
		CreateBuffers( format, type );
	}
	
	/// <summary>
	/// num_buffers must be at least 1, because SetData and Render index Prim with ActiveBuffer.
	/// </summary>
	public HSDynamicPrimitive( HSVertexFormat format, HSPrimitive.PrimitiveType type, int num_buffers )
	{
		NumBuffers = num_buffers;
		CreateBuffers( format, type );
	}
	
	private void CreateBuffers( HSVertexFormat format, HSPrimitive.PrimitiveType type )
	{
		Prim = new HSPrimitive[NumBuffers];
		for( int i = 0; i < NumBuffers; i++ )
		{
			Prim[i] = new HSPrimitive( format, type );
		}
	}
	
	public void SetData<T>( ref T[] data, int num_verts ) where T : struct
	{
		// With two buffers, a fresh object's first upload lands in index 1, the next in index 0,
		// then index 1 again.
		ActiveBuffer++;
		if( ActiveBuffer >= NumBuffers )
		{
			ActiveBuffer = 0;
		}
		Prim[ActiveBuffer].SetData( ref data, num_verts );
	}
	
	public void SetData<T>( ref T[] data, int first_vert, int num_verts ) where T : struct
	{
		ActiveBuffer++;
		if( ActiveBuffer >= NumBuffers )
		{
			ActiveBuffer = 0;
		}
		Prim[ActiveBuffer].SetData( ref data, first_vert, num_verts );
	}
	
	public void Render()
	{
		Prim[ActiveBuffer].Render();
	}
	
	public void Render( int first_vertex, int count )
	{
		Prim[ActiveBuffer].Render( first_vertex, count );
	}
}

}	// namespace PSSCommon
