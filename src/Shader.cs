/*
 * Wraps a platform ShaderProgram loaded from a .cgx file path or an embedded resource. During an
 * AssetSet load, either loader first returns a shader already registered under the same name, and
 * the private constructor registers new ones. SetupShader builds a table from each ShaderUniform
 * value to the program's location for that member's name. Every setter writes only when that
 * location is non-negative, so one enum serves shaders that lack most uniforms. The static
 * ActiveShader tracks the selected program and only switches it and dirties render state on a
 * change.
 */
using System;
using System.Reflection;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;

namespace PSSCommon {
	public class Shader {
		/// <summary>
		/// Member names are looked up as uniform names in the program, so renaming one changes
		/// which uniform it reaches; values run from 0 upward and index UniformLocations directly.
		/// </summary>
		public enum ShaderUniform {	
			// core w/matrix
			ProjectionViewWorldMat,
			InvViewWorldMat,
			ViewWorld2DMat,
			WorldMat,
			World2DMat,
			// textures
			Texture0,
			Texture1,
			Texture2,
			Texture3,
			TexCoord0OffsetScale,
			TexCoord1OffsetScale,
			// classic lighting
			LightDir0,
			LightCol0,
			LightSpecularCol0,
			LightDir1,
			LightCol1,
			LightSpecularCol1,
			AmbientCol,
			SpecularPower,
			// general
			VertexColourModulate,
			// waves ocean
			LocalCameraPos,
			// blur
			BlurAxis,
			FilterParams,
			// explosion
			ExplosionParams,
			ExplosionParamsB,
			SparkColour,
		};

		/// <summary>
		/// Names are looked up as vertex attribute names by BindAttribute.
		/// </summary>
		public enum StreamAttribute {
			InPosition,
			InColour,
			InNormal,
			InTangent,
			InBitangent,
			InTexCoords0,
			InTexCoords1
		};


		private string Name;
		private ShaderProgram PSSShader;
		private int[] UniformLocations;
		/// <summary>
		/// Shared across all shaders and changed only through the ActiveShader setter.
		/// </summary>
		private static Shader CurrentActiveShader = null;
		
		private Shader(string name) {
			Name = name;
			if (AssetSet.CurrentAssetSet != null) {
				AssetSet.CurrentAssetSet.RegisterAsset<Shader>(name, this);
			}
		}

		public static Shader LoadFromFile(string name) {
			// check if alrady loaded
			Shader loaded;
			if (AssetSet.CurrentAssetSet != null) {
				// Outside an AssetSet load nothing is cached, so every call builds a new program.
				loaded = AssetSet.CurrentAssetSet.GetNamedAsset<Shader>(name);
				if (loaded != null)
					return loaded;
			}
			
			Shader shader = new Shader(name);
			Console.WriteLine("Loading shader " + name);
			string resourcePath = FileUtils.GetResourcePath(name, "cgx");
			shader.PSSShader = new ShaderProgram(resourcePath);
			shader.SetupShader();					
			return shader;
		}
		
		// Load from an embedded resource of this assembly
		public static Shader LoadFromResource(string name) {
			// check if already loaded
			Shader loaded;
			if (AssetSet.CurrentAssetSet != null) {
				loaded = AssetSet.CurrentAssetSet.GetNamedAsset<Shader>(name);
				if (loaded != null)
					return loaded;
			}
		
			Shader shader = new Shader(name);
			Console.WriteLine("Loading shader " + name);
			// find it in memory
			Assembly assembly = Assembly.GetExecutingAssembly();
			// The resource name is name plus ".cgx"; a missing resource gives a null stream, and
			// reading its Length then throws.
			System.IO.Stream shader_stream = assembly.GetManifestResourceStream(name + ".cgx");
			byte[] shader_data = new byte[shader_stream.Length];
			shader_stream.Read(shader_data, 0, (int)shader_stream.Length);
			shader_stream.Close();
			shader.PSSShader = new ShaderProgram(shader_data);
			shader.SetupShader();
			return shader;
		}

		private void SetupShader() {
			// figure out how many uniforms there are in the enum (i.e. get the max uniform index)
			// may not be for this shader, but simplifies mapping table.
			int max_uniform_index = 0;
			// With the current members the highest value is 25 (SparkColour), giving a 26-entry
			// table.
			foreach (var uniform_val in Enum.GetValues(typeof(ShaderUniform))) {
				int uniform = (int)uniform_val;
				max_uniform_index = Math.Max(max_uniform_index, uniform);
			}
			// create new mapping table
			UniformLocations = new int[max_uniform_index + 1];
			// lookup all of the enums, they're the same as the shader
			foreach (var uniform_index in Enum.GetValues(typeof(ShaderUniform))) {
				int uni_index = (int)uniform_index;
				string uni_name = Enum.GetName(typeof(ShaderUniform), (ShaderUniform)uni_index);
				// HasUniform and each setter treat a negative location as absent and skip it.
				UniformLocations[uni_index] = PSSShader.FindUniform(uni_name);
			}
		}

		public void SelectShader() {
			Renderer.Context.SetShaderProgram(PSSShader);
		}

		// call once after setting program
		public void BindAttribute(StreamAttribute attribute, int stream_index) {
			string attribute_name = Enum.GetName(typeof(StreamAttribute), attribute);
			// Attributes the program does not declare are skipped, so one binding call suits
			// shaders with and without that input.
			if (PSSShader.FindAttribute(attribute_name) >= 0) {
				PSSShader.SetAttributeBinding(stream_index, attribute_name);
			}
		}

		public static Shader ActiveShader {
			get {
				return CurrentActiveShader;
			}
			set {
				// Reassigning the same shader is a no-op; assigning null clears the tracked shader
				// without touching the context.
				if (CurrentActiveShader == value) return;

				CurrentActiveShader = value;
				if (CurrentActiveShader != null) {
					CurrentActiveShader.SelectShader();
					RenderStateManager.MarkStateDirty();
				}
			}
		}
		
		public bool HasUniform(ShaderUniform uniform) {
			return UniformLocations[(int)uniform] >= 0;
		}

		public void SetUniform(ShaderUniform uniform, float val) {
			if (UniformLocations[(int)uniform] >= 0) {
				PSSShader.SetUniformValue(UniformLocations[(int)uniform], val);
			}
		}

		public void SetUniform(ShaderUniform uniform, Vector2 val) {
			if (UniformLocations[(int)uniform] >= 0) {
				PSSShader.SetUniformValue(UniformLocations[(int)uniform], ref val);
			}
		}

		public void SetUniform(ShaderUniform uniform, Vector3 val) {
			if (UniformLocations[(int)uniform] >= 0) {
				PSSShader.SetUniformValue(UniformLocations[(int)uniform], ref val);
			}
		}

		public void SetUniform(ShaderUniform uniform, Vector4 val) {
			if (UniformLocations[(int)uniform] >= 0) {
				PSSShader.SetUniformValue(UniformLocations[(int)uniform], ref val);
			}
		}
		
		public void SetUniform(ShaderUniform uniform, ref Matrix4 val) {
			if (UniformLocations[(int)uniform] >= 0) {
				PSSShader.SetUniformValue(UniformLocations[(int)uniform], ref val);
			}
		}

		public void SetUniformCol(ShaderUniform uniform, uint val) {
			if (UniformLocations[(int)uniform] >= 0) {
				// Bytes map low to high onto x, y, z and w over 0..1, e.g. 0xB2FFFFFF gives (1, 1,
				// 1, about 0.70).
				Vector4 col = new Vector4((val & 0xff) / 255.0f,
											((val >> 8) & 0xff) / 255.0f,
											((val >> 16) & 0xff) / 255.0f,
											((val >> 24) & 0xff) / 255.0f);
				PSSShader.SetUniformValue(UniformLocations[(int)uniform], ref col);
			}
		}
		
		public void SetUniform(ShaderUniform uniform, int tex_unit, HSTexture tex) {
			if (UniformLocations[(int)uniform] >= 0) {
				// No uniform value is written; the location only gates binding the texture to
				// tex_unit, and null unbinds that unit.
				if (tex == null) {
					HSTexture.Unbind(tex_unit);
				} else {
					tex.Bind(tex_unit);
				}
			}
		}

		public override string ToString() {
			return Name;
		}
	}
}
