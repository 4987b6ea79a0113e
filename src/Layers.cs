// Enum type for custom RenderManager queue usage

using System;

namespace PSSCommon
{
	public  enum Layers
	{
		Default = 0,
		
		// first need to list all baked static layers
		TipperSliders,
		TipperBalls,
		TipperStars,

		/// <summary>
		/// Must stay last: its value counts the layers before it, here 4.
		/// </summary>
		NumLayers
	}
}
