/*
 * Defines a scene light as an Actor whose transform carries its direction or position, with
 * factory helpers for directional and ambient lights.
 */
using System;
using Sce.PlayStation.Core;

namespace PSSCommon
{
public class Light : Actor
{
	public enum LightType
	{
		Ambient,
		Directional,
		DirectionalWithPosition		// Actor position is used as the light's position.
	}

	public bool Enabled = true;
	public LightType Type = LightType.Directional;
	public uint Colour = 0xFFA0A0A0;
	public uint SpecularColour = 0x00202020;
	
	public static Light CreateDir( Vector3 direction, uint colour )
	{
		return CreateDir( direction, colour, 0x00202020 );
	}
	
	public static Light CreateDir( Vector3 direction, uint colour, uint specular_colour )
	{
		// The direction is stored as a LookAt orientation from the origin; LightManager later
		// reads the matrix's Z column as the light direction.
		return new Light { Type = LightType.Directional, Colour = colour,
		                   Matrix = Matrix4.LookAt( Vector3.Zero, direction, Vector3.UnitY ),
		                   SpecularColour = specular_colour };
	}
	
	public static Light CreateAmbient( uint colour )
	{
		return new Light { Type = LightType.Ambient, Colour = colour };
	}
}

} // namespace PSSCommon
