/*
 * Checks how LightManager gathers a world's enabled lights into a LightSetup, turns a setup into
 * uniforms of the active shader according to the rendering feature flags, and chooses a shader
 * from those flags.
 */
using System;
using Sce.PlayStation.Core;
using PSSCommon;
using Xunit;
using F = PSSCommon.Shaders.RenderingFeatures;

namespace PSSCommon.Tests
{
	public class LightingTests
	{
		[Fact]
		public void LightSetupTakesTheWorldsLights()
		{
			EntityWorld world = new EntityWorld();
			LightManager.LightSetup none = LightManager.GetLightSetup(world, Vector3.Zero);
			// An empty world gives grey ambient, zero colour for unused directional slots and
			// UnitZ as the default direction.
			Assert.Equal(0xFF808080, none.AmbientCol);
			Assert.Equal(0u, none.DirLightCol[1]);
			Assert.Equal(Vector3.UnitZ, none.DirLightDir[0]);

			world.Add(Light.CreateAmbient(0xFF112233));
			world.Add(new Light { Enabled = false, Colour = 0xFF000001 });
			world.Add(Light.CreateDir(new Vector3(0, 0, -2), 0xFF0000FF, 0xFF00FF00));
			Light positional = new Light { Type = Light.LightType.DirectionalWithPosition, Colour = 0xFFFF0000, Matrix = Matrix4.Translation(new Vector3(1, 10, 0)) };
			world.Add(positional);
			world.Add(Light.CreateDir(Vector3.UnitX, 0xFFFFFFFF));
			// The disabled light is skipped and DirLightCol holds only two entries, so the white
			// light added last is left out.
			LightManager.LightSetup setup = LightManager.GetLightSetup(world, new Vector3(1, 0, 0));
			Assert.Equal(0xFF112233, setup.AmbientCol);
			Assert.Equal(new uint[] { 0xFF0000FF, 0xFFFF0000 }, setup.DirLightCol);
			Assert.Equal(0xFF00FF00, setup.DirLightSpecularCol[0]);
			// CreateDir's (0, 0, -2) comes back reversed and normalised as UnitZ; the positional
			// light at (1, 10, 0), seen from (1, 0, 0), gives UnitY, the direction toward it.
			Setup.Near(Vector3.UnitZ, setup.DirLightDir[0]);
			Setup.Near(Vector3.UnitY, setup.DirLightDir[1]);

			// CreateDir's direction comes back reversed, whatever it is
			foreach (Vector3 d in new[] { new Vector3(0, -3, 0), new Vector3(1, 1, 1), new Vector3(0, 0, 1) })
			{
				EntityWorld one = new EntityWorld();
				one.Add(Light.CreateDir(d, 0xFFFFFFFF));
				Setup.Near(-d.Normalize(), LightManager.GetLightSetup(one, Vector3.Zero).DirLightDir[0]);
			}
		}

		[Fact]
		public void LightUniformsAndShaderFollowTheFeatures()
		{
			Setup.Graphics();
			var program = Setup.ProgramOf(Shaders.Standard3D).UniformValues;
			LightManager.LightSetup setup = new LightManager.LightSetup();
			setup.AmbientCol = 0xFF000080;
			setup.DirLightDir[0] = Vector3.UnitX;
			setup.DirLightSpecularCol[0] = 0xFFFFFFFF;
			// With a 90 degree turn about Z, the light's UnitX taken into object space by the
			// inverse turn becomes -UnitY, and the translation leaves a direction unchanged.
			Matrix4 world = Matrix4.Translation(new Vector3(5, 0, 0)) * Matrix4.RotationZ((float)Math.PI / 2);
			Shader.ActiveShader = Shaders.Standard3D;

			LightManager.SetLightUniforms(setup, F.Lighting | F.SpecularLighting, ref world, new LightManager.MaterialData { SpecularPower = 8 });
			// 0x80 in the low byte becomes 128/255 in the first component.
			Assert.Equal(new Vector4(128 / 255f, 0, 0, 1), program["AmbientCol"]);
			Setup.Near(-Vector3.UnitY, (Vector3)program["LightDir0"]);	// into the object's own space
			Assert.Equal(8.0f, program["SpecularPower"]);
			Assert.Equal(new Vector4(1, 1, 1, 1), program["LightSpecularCol0"]);

			// Without SpecularLighting the power is zeroed; without Lighting the ambient is white,
			// leaving colours unlit.
			LightManager.SetLightUniforms(setup, F.Lighting, ref world);
			Assert.Equal(0.0f, program["SpecularPower"]);
			LightManager.SetLightUniforms(setup, F.DiffuseTexture, ref world);
			Assert.Equal(new Vector4(1, 1, 1, 1), program["AmbientCol"]);
			Shader.ActiveShader = Shaders.Standard3DUnlit;
			LightManager.SetLightUniformsForNoLighting();
			Assert.Equal(new Vector4(1, 1, 1, 1), Setup.ProgramOf(Shaders.Standard3DUnlit).UniformValues["AmbientCol"]);

			// AOMap picks the AO shader with or without Lighting; with neither flag the unlit
			// shader is chosen.
			Assert.Same(Shaders.Standard3D, LightManager.SelectShader(F.Lighting | F.DiffuseTexture));
			Assert.Same(Shaders.Standard3DAO, LightManager.SelectShader(F.Lighting | F.AOMap));
			Assert.Same(Shaders.Standard3DAO, LightManager.SelectShader(F.AOMap));
			Assert.Same(Shaders.Standard3DUnlit, LightManager.SelectShader(F.DiffuseTexture));
		}
	}
}
