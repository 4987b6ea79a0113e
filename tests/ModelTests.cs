/*
 * Checks FBXReader's text parsing, Model loading from FBX and OBJ files into parts with rendering
 * features, textures and bounds, the binary cache with its version check and timestamp rule, and
 * rendering of parts with their shaders, lights and per-part callbacks. Fixtures under
 * /Application supply cube.fbx, cube.obj, box.fbx and cube.png, and other files are written to a
 * temp folder. Rendering checks read draws, textures and uniforms back from the GraphicsContext
 * from Setup.Graphics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using PSSCommon;
using Xunit;
using F = PSSCommon.Shaders.RenderingFeatures;

namespace PSSCommon.Tests
{
	public class ModelTests
	{
		[Fact]
		public void FbxReaderParsesElementsArraysAndProperties()
		{
			string path = Path.Combine(Setup.TempDir(), "small.fbx");
			// The lines cover a ';' comment, a quoted value holding a colon, a *3 array, a
			// template, Properties60 and Properties70 rows and repeated children.
			File.WriteAllText(path,
				"; comment: not an element\n" +
				"Header: { Version: 7300 Name: \"A name: with colon\", 2.5 }\n" +
				"List: *3 { a: 1,2,3 }\n" +
				"Template: { Properties70: { P: \"Size\", \"double\", \"\", \"\",4 } }\n" +
				"Object: 1, \"x\" {\n" +
				"  Properties60: { Property: \"Colour\", \"Color\", \"\",0.5,0.25,1 }\n" +
				"  Properties70: { P: \"Colour\", \"Color\", \"\", \"A\",1,0,0 }\n" +
				"  Child: 1\n  Child: 2\n}\n");
			FBXReader fbx = new FBXReader(path);
			Assert.Equal(7300, fbx.GetElementAtPath("Header/Version").GetValueAsInt(0));
			// Element names match without regard to case, so header finds Header.
			FBXReader.Element header = fbx.Root["header"];
			Assert.Equal("A name: with colon", header["Name"].Values[0]);
			Assert.Equal(2.5f, header["Name"].GetValueAsFloat(1));
			Setup.InCulture("de-DE", () => Assert.Equal(2.5f, header["Name"].GetValueAsFloat(1)));	// decimal comma, '.' groups thousands
			FBXReader.Element list = fbx.Root["List"];
			// The *3 count marks an array; its a: values become the element's own values, not a
			// child.
			Assert.True(list.IsArray);
			Assert.Equal(new Vector3(1, 2, 3), list.GetValuesAsVector3(0));
			Assert.Empty(list.Children);

			FBXReader.Element obj = fbx.Root["Object"];
			Assert.Equal(new[] { "1", "2" }, obj.ChildrenWithName("child").Select(c => c.Values[0]));
			// A missing path step gives null rather than an exception.
			Assert.Null(obj.GetChildAtPath("Child/Missing"));
			// Properties60 rows carry their values from index 3 and Properties70 rows from index
			// 4, after their leading columns.
			Assert.Equal(new Vector2(0.5f, 0.25f), obj["Properties60"].FindChildProperty("colour", null, 60).GetValuesAsVector2(3));
			Assert.Equal(new Vector4(1, 0, 0, 0), new Vector4(obj["Properties70"].FindChildProperty("Colour", null, 70).GetValuesAsVector3(4), 0));
			FBXReader.Element template = fbx.GetElementAtPath("Template/Properties70");
			// A property absent from the object is found in the template passed in, and is null
			// without one.
			Assert.Equal(4.0f, obj["Properties70"].FindChildProperty("Size", template, 70).GetValueAsFloat(4));
			Assert.Null(obj["Properties70"].FindChildProperty("Size", null, 70));
			obj.DebugDump();

			File.WriteAllText(path, "Object: 1 { 2 }\n");
			// A bare value inside braces, with no name before it, makes the reader throw.
			Assert.ThrowsAny<Exception>(() => new FBXReader(path));
		}

		class ModelSet : AssetSet
		{
			public Model First, Second;
			public List<int> Lit = new List<int>();
			protected override void HandleLoad()
			{
				// The callback runs once per part with its vertices and count, so Lit ends with 30
				// and 6.
				First = Model.LoadFromFBX("/Application/cube", (ref VertexPCNAT2[] verts, int count) => Lit.Add(count));
				Second = Model.LoadFromFBX("/Application/cube.fbx");
			}
		}

		[Fact]
		public void LoadPicksFbxThenObj()
		{
			Setup.Graphics();
			ModelSet set = new ModelSet();
			set.Load();
			Model cube = set.First;
			// Both loads return the same instance, so the path with or without .fbx reaches one
			// model.
			Assert.Same(cube, set.Second);
			Assert.Equal(new[] { 30, 6 }, set.Lit.OrderByDescending(n => n));
			Assert.Equal(2, cube.Parts.Count);
			// 30 + 6 gives the cube's 36 vertices.
			Assert.Equal(36, cube.GetVertCount());
			Assert.Equal(new Vector3(-1, -1, -1), cube.minBounds);
			Assert.Equal(new Vector3(1, 1, 1), cube.maxBounds);

			// the phong part spans the whole depth, so it sorts before the lambert front face
			Model.ModelPart shiny = cube.Parts[0], matte = cube.Parts[1];
			Assert.Equal(F.Lighting | F.SpecularLighting, shiny.RenderingFeatures);
			Assert.Equal(20.0f, shiny.MaterialData.SpecularPower);
			Assert.Null(shiny.DiffuseTex);
			Assert.Equal(F.Lighting | F.DiffuseTexture, matte.RenderingFeatures);
			Assert.Equal("/Application/cube.png", matte.DiffuseTex.Name);
			Assert.Equal(6, matte.VertCount);
			// The matte part is the front face alone, so its min Z is 1.
			Assert.Equal(1.0f, matte.minBounds.Z);
			VertexPCNAT2 v = matte.VertCopy[0];
			Assert.Equal(new Vector3(-1, -1, 1), v.Position);
			Assert.Equal(Vector3.UnitZ, v.Normal);
			Assert.Equal(new Vector2(0, 1), v.TexCoords0);	// V flipped
			Assert.Equal(new Vector2(1, 0), matte.VertCopy[2].TexCoords0);
			Assert.Equal(new Vector4(1, 0, 0, 1), v.Tangent);
			Assert.True(Model.Load("/Application/cube.obj").Parts.Count == 2);	// the FBX wins

			Model box = Model.Load("/Application/box.fbx");
			Model.ModelPart crate = Assert.Single(box.Parts);
			// The box is a single textured part of 12 vertices, two quads reaching to (2, 1, 1).
			Assert.Equal(12, crate.ModelPrim.GetVertCount());
			Assert.Equal(F.Lighting | F.DiffuseTexture, crate.RenderingFeatures);
			Assert.Equal("/Application/cube.png", crate.DiffuseTex.Name);
			Assert.Equal(new Vector3(2, 1, 1), box.maxBounds);
			Shader.ActiveShader = Shaders.Standard3D;
			Matrix4 identity = Matrix4.Identity;
			box.Render(ref identity);
			// The last draw's vertex buffer holds VertexPCNT, so its texture coordinates,
			// positions and normals can be read back.
			VertexPCNT[] boxVerts = (VertexPCNT[])Renderer.Context.Draws[Renderer.Context.Draws.Count - 1].VertexBuffer.Vertices;
			Assert.Equal(new Vector2(0, 1), boxVerts[0].TexCoords0);
			Assert.Equal(new Vector3(2, 1, 1), boxVerts[10].Position);
			Assert.Equal(Vector3.UnitZ, boxVerts[0].Normal);
			Assert.Equal(-0.7071f, boxVerts[6].Normal.X, 3);	// the second quad slopes back
			Assert.Equal(0.7071f, boxVerts[6].Normal.Z, 3);
			// With no FBX or OBJ at that path, Load gives null.
			Assert.Null(Model.Load("/Application/nothing"));

			// OBJ numbers read the same whatever the machine's culture
			string dir = Setup.TempDir();
			Setup.Png(dir + "/t.png");
			File.WriteAllText(dir + "/m.mtl", "newmtl m\nmap_Kd t.png\n");
			File.WriteAllText(dir + "/half.obj", "mtllib m.mtl\nv 0 0 0\nv 0.5 0 0\nv 0 0.5 0\nvt 0 0\nvt 1 0\nvt 0 0.25\nusemtl m\nf 1/1 2/2 3/3\n");
			// Under de-DE the 0.5 values still parse as halves.
			Setup.InCulture("de-DE", () => box = Model.Load(dir + "/half"));
			Assert.Equal(new Vector3(0.5f, 0.5f, 0), box.maxBounds);

			// texture ids by polygon and no material ids: a part for each texture
			Setup.Png(dir + "/cube.png");
			// Swaps the material layer for a texture layer with IDs by polygon, giving polygon 0
			// texture 0 and the rest -1.
			File.WriteAllText(dir + "/tex.fbx", File.ReadAllText("/Application/cube.fbx").Replace("LayerElementMaterial", "LayerElementTexture")
				.Replace("Materials: *6 {\n\t\t\t\ta: 0,1,1,1,1,1", "TextureId: *6 {\n\t\t\t\ta: 0,-1,-1,-1,-1,-1").Replace("C: \"OO\",300,200", "C: \"OO\",400,200"));
			// One part ends with a texture and one without.
			Assert.Equal(new[] { false, true }, Model.LoadFromFBX(dir + "/tex").Parts.Select(p => p.DiffuseTex == null).OrderBy(b => b));
		}

		[Fact]
		public void BinaryCacheRoundTripsAndIsPreferredWhenNewer()
		{
			Setup.Graphics();
			Model cube = Model.LoadFromFBX("/Application/cube");
			// After Name is set to glow, the part read back has DisableDepthWrite set.
			cube.Parts[0].Name = "glow";
			string dir = Setup.TempDir();
			cube.WriteBinary(dir + "/copy.bin");
			Model copy = Model.ReadFromBinary(dir + "/copy.bin");
			Assert.Equal(cube.maxBounds, copy.maxBounds);
			Assert.Equal(2, copy.Parts.Count);
			Assert.True(copy.Parts[0].DisableDepthWrite);
			for (int p = 0; p < 2; p++)
			{
				Assert.Equal(cube.Parts[p].RenderingFeatures, copy.Parts[p].RenderingFeatures);
				Assert.Equal(cube.Parts[p].minBounds, copy.Parts[p].minBounds);
				Assert.Equal(cube.Parts[p].VertCount, copy.Parts[p].VertCount);
				// Only the first VertCount entries of the original are compared with the copy's
				// whole array.
				Assert.Equal(cube.Parts[p].VertCopy.Take(cube.Parts[p].VertCount).Select(v => v.Position), copy.Parts[p].VertCopy.Select(v => v.Position));
				Assert.Equal(cube.Parts[p].VertCopy.Take(cube.Parts[p].VertCount).Select(v => v.TexCoords0), copy.Parts[p].VertCopy.Select(v => v.TexCoords0));
			}
			Assert.Equal(20.0f, copy.Parts[0].MaterialData.SpecularPower);
			Assert.Equal("/Application/cube.png", copy.Parts[1].DiffuseTex.Name);

			byte[] data = File.ReadAllBytes(dir + "/copy.bin");
			// The leading int is the format version, and a version of 1005 makes ReadFromBinary
			// return null.
			BitConverter.GetBytes(1005).CopyTo(data, 0);
			File.WriteAllBytes(dir + "/future.bin", data);
			Assert.Null(Model.ReadFromBinary(dir + "/future.bin"));

			// version 1003 parts have no name and no depth-write flag
			using (BinaryWriter old = new BinaryWriter(File.Create(dir + "/old.bin")))
			{
				// Writes version 1003 by hand, with a single part holding one vertex whose first
				// three floats give the position (1, 2, 3), followed by its colour.
				old.Write(1003);
				old.Write("old");
				for (int i = 0; i < 6; i++) old.Write(0.0f);
				old.Write(1);
				old.Write(0u);
				old.Write(-1.0f);
				old.Write(""); old.Write(""); old.Write("");
				for (int i = 0; i < 6; i++) old.Write(0.0f);
				old.Write(1);
				for (int i = 0; i < 10; i++) old.Write(i + 1.0f);
				old.Write(Colours.White);
				for (int i = 0; i < 5; i++) old.Write(0);
			}
			Model.ModelPart oldPart = Assert.Single(Model.ReadFromBinary(dir + "/old.bin").Parts);
			Assert.Equal(new Vector3(1, 2, 3), oldPart.VertCopy[0].Position);
			Assert.Equal(Colours.White, oldPart.VertCopy[0].Colour);

			File.Copy("/Application/cube.fbx", dir + "/cube.fbx");
			Setup.Png(dir + "/cube.png");
			File.Copy(dir + "/copy.bin", dir + "/cube.fbx.comp");
			// With the FBX older, the .comp cache is read and ToString shows the name saved in it;
			// once the cache is older, the FBX in the temp folder is loaded instead.
			File.SetLastWriteTime(dir + "/cube.fbx", DateTime.Now.AddMinutes(-1));
			Assert.Equal("Model /Application/cube.fbx", Model.LoadFromFBX(dir + "/cube").ToString());
			File.SetLastWriteTime(dir + "/cube.fbx.comp", DateTime.Now.AddMinutes(-2));
			Assert.Equal("Model " + dir + "/cube.fbx", Model.LoadFromFBX(dir + "/cube").ToString());
		}

		[Fact]
		public void ModelsRenderEachPartWithTheirShaderAndLights()
		{
			GraphicsContext gc = Setup.Graphics();
			Model cube = Model.LoadFromFBX("/Application/cube");
			var uniforms = Setup.ProgramOf(Shaders.Standard3D).UniformValues;
			Matrix4 m = Matrix4.Translation(new Vector3(0, 0, -5));
			LightManager.LightSetup lights = new LightManager.LightSetup { AmbientCol = 0xFF000000 };

			int draws = gc.Draws.Count;
			// There is one draw per part: 30 vertices for the shiny part first, then the lambert
			// part, whose zero SpecularPower and texture stay set.
			cube.Render(ref m, lights);
			Assert.Equal(draws + 2, gc.Draws.Count);
			Assert.Same(Setup.ProgramOf(Shaders.Standard3D), gc.Draws[draws].Program);
			Assert.Equal(30, gc.Draws[draws].Count);
			Assert.Equal(m, RenderStateManager.GetWorldMatrix());
			Assert.Equal(new Vector4(0, 0, 0, 1), uniforms["AmbientCol"]);
			Assert.Equal(0.0f, uniforms["SpecularPower"]);	// the lambert part, drawn last
			Assert.Same(cube.Parts[1].DiffuseTex.PSSTexture, gc.Textures[0]);
			// Without a light setup, ambient is white.
			cube.Render(ref m);
			Assert.Equal(new Vector4(1, 1, 1, 1), uniforms["AmbientCol"]);

			Matrix4[] many = { Matrix4.Identity, m };
			draws = gc.Draws.Count;
			// Two instances of two parts give four draws, and the last offset (0.25, 0.75) stays
			// set with scale 1.
			cube.RenderMany(2, ref many, null, null, null, new[] { new Vector2(0.5f, 0), new Vector2(0.25f, 0.75f) });
			Assert.Equal(draws + 4, gc.Draws.Count);
			Assert.Equal(new Vector4(0.25f, 0.75f, 1, 1), uniforms["TexCoord0OffsetScale"]);

			List<bool> depthWrites = new List<bool>();
			cube.Parts[1].DisableDepthWrite = true;
			// The callback runs before each part's draw; depth writes are off only for the flagged
			// part and are back on after.
			cube.Render(ref m, null, null, part => { depthWrites.Add(gc.DepthWrite); return true; });
			Assert.Equal(new[] { true, false }, depthWrites);
			Assert.True(gc.DepthWrite);
			cube.DisableDepthWrites();
			Assert.True(cube.Parts.All(p => p.DisableDepthWrite));

			HSTexture other = HSTexture.CreateBlank("other", 4, 4, PixelFormat.Rgba);
			cube.Parts[0].AOTex = other;
			// The copy puts the texture in part 1's diffuse slot and shares each part's primitive
			// and material.
			Model copy = cube.CreateCopyWithReplacedTexture(1, other);
			Assert.Same(other, copy.Parts[0].AOTex);
			Assert.Same(other, copy.Parts[1].DiffuseTex);
			Assert.Same(cube.Parts[1].ModelPrim, copy.Parts[1].ModelPrim);
			Assert.Same(cube.Parts[0].MaterialData, copy.Parts[0].MaterialData);
			Assert.Equal(cube.GetVertCount(), copy.GetVertCount());

			EntityWorld world = new EntityWorld();
			world.Add(Light.CreateAmbient(0xFF0000FF));
			Actor actor = new Actor();
			world.Add(actor);
			// RenderLocalModel takes the actor's world lights, so ambient 0xFF0000FF reaches the
			// shader as (1, 0, 0, 1).
			actor.RenderLocalModel(cube);
			Assert.Equal(new Vector4(1, 0, 0, 1), uniforms["AmbientCol"]);
		}
	}
}
