using System;

namespace PSSCommon
{
	/// <summary>
	/// List of all possible vertex components
	/// </summary>
	[Flags]
	public enum HSVertexFormat : int
	{
		None			= 0,
		/// <summary>
		/// Each component is its own bit, so a format is any OR of these; None (0) means no
		/// components.
		/// </summary>
		Position_Float	= 1 << 0,
		Colour_U32		= 1 << 1,
		TexCoords0_Float= 1 << 2,
		TexCoords1_Float= 1 << 3,
		Normal_Float	= 1 << 4,
		Tangents_Float	= 1 << 5
	}
}
