/*
 * Vertex layouts that pair each struct with a static Format flag set. The fields are declared in
 * the same order that HSPrimitive uses to build buffer formats and bind shader streams. That
 * order, including normal before texcoords0 in VertexPCNT, must hold for the memory layout to
 * match the declared streams.
 */
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;

namespace PSSCommon
{
	public struct VertexPC
	{
		public Vector3 Position;
		public uint Colour;
		
		public static HSVertexFormat Format = HSVertexFormat.Position_Float | HSVertexFormat.Colour_U32;
	};
	
	public struct VertexPCT
	{
		public Vector3 Position;
		public uint Colour;
		public Vector2 TexCoords0;
		
		public static HSVertexFormat Format = HSVertexFormat.Position_Float | HSVertexFormat.Colour_U32 | HSVertexFormat.TexCoords0_Float;
	};
	
	public struct VertexPCNT
	{
		public Vector3	Position;
		public uint		Colour;
		public Vector3	Normal;
		public Vector2	TexCoords0;

		public static HSVertexFormat	Format = HSVertexFormat.Position_Float | HSVertexFormat.Colour_U32 | HSVertexFormat.TexCoords0_Float | HSVertexFormat.Normal_Float;

	}
}
