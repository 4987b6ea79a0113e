/*
 * Gathers lights from an EntityWorld into a fixed-size LightSetup and writes it to the active
 * shader's lighting uniforms. GetLightSetup fills one ambient colour and up to NumDirLights
 * directional slots for a given world position. SetLightUniforms then maps those world-space
 * directions through the world matrix and sets the colour and specular uniforms. When the Lighting
 * feature is off, a setup with white ambient and no lights replaces whatever was passed in.
 * SelectShader picks the matching shader for a feature mask.
 */
using System;
using Sce.PlayStation.Core;

namespace PSSCommon
{
public class LightManager
{
	public class MaterialData
	{
		public float		SpecularPower = 1.0f;
	}

	public class LightSetup
	{
		public const int	NumDirLights = 2;
		public Vector3[]	DirLightDir = new Vector3[NumDirLights];
		public uint[]		DirLightCol = new uint[NumDirLights];
		public uint[]		DirLightSpecularCol = new uint[NumDirLights];
		public uint			AmbientCol = 0xFF808080;
	}

	public static LightSetup GetLightSetup( EntityWorld world, Vector3 position )
	{
		LightSetup	ls = new LightSetup();

		int dir_light = 0;

		// Slots fill in entity iteration order: only the first two enabled directional lights are
		// used, and if several ambient lights are enabled, the last one visited wins.
		foreach( Entity ent in world.AllEntities )
		{
			if( ent is Light )
			{
				Light	light = (Light)ent;
				if( !light.Enabled )
				{
					continue;
				}

				switch( light.Type )
				{
				case Light.LightType.Ambient:
					ls.AmbientCol = light.Colour;
					break;
				case Light.LightType.Directional:
					if( dir_light < LightSetup.NumDirLights )
					{
						ls.DirLightCol[dir_light] = light.Colour;
						ls.DirLightSpecularCol[dir_light] = light.SpecularColour;
						ls.DirLightDir[dir_light] = light.Matrix.ColumnZ.Xyz;
						dir_light++;
					}
					break;
				case Light.LightType.DirectionalWithPosition:
					if( dir_light < LightSetup.NumDirLights )
					{
						ls.DirLightCol[dir_light] = light.Colour;
						ls.DirLightSpecularCol[dir_light] = light.SpecularColour;
						// For position-based lights the direction runs from the shaded point
						// toward the light, so objects at different positions see different
						// directions.
						ls.DirLightDir[dir_light] = (light.Matrix.ColumnW.Xyz - position).Normalize();
						dir_light++;
					}
					break;
				}
			}
		}

		// Default any remaining directional lights to black / pointing forwards
		for( ; dir_light < LightSetup.NumDirLights; dir_light++ )
		{
			// Unused slots get zero colour and zero specular, plus a unit direction.
			ls.DirLightCol[dir_light] = 0x00000000;
			ls.DirLightSpecularCol[dir_light] = 0x00000000;
			ls.DirLightDir[dir_light] = Vector3.UnitZ;
		}

		return ls;
	}
	
	public static LightSetup GetNoLightingSetup()
	{
		// Set the unlit shader to have a white ambient colour
		LightSetup	ls = new LightSetup();
		ls.AmbientCol = Colours.White;
		for( int dir_light = 0; dir_light < LightSetup.NumDirLights; dir_light++ )
		{
			ls.DirLightCol[dir_light] = 0x00000000;
			ls.DirLightSpecularCol[dir_light] = 0x00000000;
			ls.DirLightDir[dir_light] = Vector3.UnitZ;
		}

		return ls;
	}

	public static void SetLightUniforms( LightSetup setup,
	                                     Shaders.RenderingFeatures features,
	                                     ref Matrix4 world_matrix )
	{
		// A null mat_data makes SpecularPower fall back to 1.0 below.
		SetLightUniforms( setup, features, ref world_matrix, null );
	}

	public static void SetLightUniforms( LightSetup setup,
	                                     Shaders.RenderingFeatures features,
	                                     ref Matrix4 world_matrix,
	                                     MaterialData mat_data )
	{
		// Without the Lighting feature, use the unlit setup
		if( (features & Shaders.RenderingFeatures.Lighting) == 0 )
			setup = GetNoLightingSetup();

		// Get inverse transpose of the 3x3 world matrix, for normals
		Matrix4	inv_trans_world = world_matrix;
		// Clearing the translation leaves only the 3x3 part; for a pure rotation its transpose is
		// its inverse, so TransformVector below maps world-space light directions into the
		// object's own space.
		inv_trans_world.ColumnW = Vector4.UnitW;	// Zero out the translation
		// After the transpose, the columns are the original rows; the checks below normalize any
		// column whose squared length differs from 1 by more than 0.01, so a uniform scale of 2
		// (squared length 4) is divided out, while near-unit rotations are left as they are.
		inv_trans_world = inv_trans_world.Transpose();
		// Only renormalize the columns when scaling is involved
		if( Math.Abs( 1.0f - inv_trans_world.ColumnX.LengthSquared() ) > 0.01f )
			inv_trans_world.ColumnX = inv_trans_world.ColumnX.Normalize();
		if( Math.Abs( 1.0f - inv_trans_world.ColumnY.LengthSquared() ) > 0.01f )
			inv_trans_world.ColumnY = inv_trans_world.ColumnY.Normalize();
		if( Math.Abs( 1.0f - inv_trans_world.ColumnZ.LengthSquared() ) > 0.01f )
			inv_trans_world.ColumnZ = inv_trans_world.ColumnZ.Normalize();

		// Standard lighting
		Shader	s = Shader.ActiveShader;
		s.SetUniformCol( Shader.ShaderUniform.AmbientCol, setup.AmbientCol );
		s.SetUniform( Shader.ShaderUniform.LightDir0, inv_trans_world.TransformVector( setup.DirLightDir[0] ) );
		s.SetUniform( Shader.ShaderUniform.LightDir1, inv_trans_world.TransformVector( setup.DirLightDir[1] ) );
		s.SetUniformCol( Shader.ShaderUniform.LightCol0, setup.DirLightCol[0] );
		s.SetUniformCol( Shader.ShaderUniform.LightCol1, setup.DirLightCol[1] );

		// Specular lighting
		if( (features & Shaders.RenderingFeatures.SpecularLighting) != 0 )
		{
			// Specular power comes from the material, or 1.0 when none is given; without the
			// SpecularLighting feature it is forced to 0 and the specular colour uniforms are not
			// written.
			s.SetUniform( Shader.ShaderUniform.SpecularPower, mat_data != null ? mat_data.SpecularPower : 1.0f );
			s.SetUniformCol( Shader.ShaderUniform.LightSpecularCol0, setup.DirLightSpecularCol[0] );
			s.SetUniformCol( Shader.ShaderUniform.LightSpecularCol1, setup.DirLightSpecularCol[1] );
		}
		else
		{
			s.SetUniform( Shader.ShaderUniform.SpecularPower, 0.0f );
		}
	}

	public static void SetLightUniformsForNoLighting()
	{
		// When lighting is off, no matrix is needed
		Matrix4	m = Matrix4.Identity;
		// Passing a null setup works only because RenderingFeatures.None makes SetLightUniforms
		// swap in GetNoLightingSetup before the setup is read.
		SetLightUniforms( null, Shaders.RenderingFeatures.None, ref m );
	}
	
	public static Shader SelectShader( Shaders.RenderingFeatures features )
	{
		// AOMap wins whether or not Lighting is set; otherwise, Lighting chooses between the lit
		// and unlit standard shaders.
		if( (features & Shaders.RenderingFeatures.Lighting) != 0 )
		{
			// We have lighting and maybe some other features
			if( (features & Shaders.RenderingFeatures.AOMap) != 0 )
			{
				return Shaders.Standard3DAO;
			}
			else
			{
				return Shaders.Standard3D;
			}
		}
		else
		{
			if( (features & Shaders.RenderingFeatures.AOMap) != 0 )
			{
				return Shaders.Standard3DAO;
			}
			else
			{
				return Shaders.Standard3DUnlit;
			}
		}
	}
}

} // namespace PSSCommon
