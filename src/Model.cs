using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Globalization;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;

namespace PSSCommon
{
    // This class represents anything that needs to be rendered on screen.
    // Models are loaded from the package and contain a set of primitives/meshes configured with rendering parameter.
    // Basically anything model must have a name in the package with a .fbx or .obj extension.
    public class Model : IDisposable
    {
        // These are the two file version that we support reading, and which we write to disk.
        // It should be changed if the format of the file is hanged, to make sure old and new code can be run alongside
        // with confusing things.
        private readonly static int MinSupportedBinaryFileVersion = 1003;
        /// <summary>
        /// ReadFromBinary accepts versions from MinSupportedBinaryFileVersion up to this one. It
        /// reads the part name and depth-write flag only from versions above 1003.
        /// </summary>
        private readonly static int BinaryFileVersion = 1004; //add for disableDepthWrite

        /// <summary>
        /// Represents the higher abstraction, a part of a model.
        /// This would typically be mesh of a vehicle that uses a single material. There are several of these for a complex mesh.
        /// </summary>
        public class ModelPart
        {
            public String Name = "";
            public HSTexture DiffuseTex;
            public HSTexture BumpTex;
            public HSTexture AOTex; // Warning: this puts limits on how many polygons we render without switching material, since we use textureunit1
            // Transform matrix to get to model space
            public Matrix4 Matrix = Matrix4.Identity;
            public HSPrimitive ModelPrim;
            public Shaders.RenderingFeatures RenderingFeatures = Shaders.RenderingFeatures.None;
            public LightManager.MaterialData MaterialData;
            /// <summary>
            /// The bounds start inverted so the first added point sets both.
            /// </summary>
            public Vector3 minBounds = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            public Vector3 maxBounds = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            public bool DisableDepthWrite = false;

            // These are for loading and will be unset after loading
            public List<int> Indices;
            /// <summary>
            /// Set by the FBX and binary loaders and read by WriteBinary.
            /// </summary>
            public int VertCount;
            public VertexPCNAT2[] VertCopy;
            
        }

        private String Name;
        public Vector3 minBounds = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        public Vector3 maxBounds = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        public List<ModelPart> Parts = new List<ModelPart>();

        /// <summary>
        /// Create a new model with the given name ready for loading parts into
        /// Used by FBX/OBJ/raw loaders
        /// </summary>
        /// <param name="name">Name of the model. Probably a local resource path.</param>
        private Model(String name)
        {
            Name = name;

            if (AssetSet.CurrentAssetSet != null)
                AssetSet.CurrentAssetSet.RegisterAsset<Model>(name, this);
        }

        /// <summary>
        /// Can be called manually to free the primitives or it will be done automatically on package deallocation.
        /// </summary>
        public void Dispose()
        {
            foreach (ModelPart part in Parts)
            {
                if (part.ModelPrim != null)
                {
                    part.ModelPrim.Dispose();
                    part.ModelPrim = null;
                }
            }
        }

        /// <summary>
        /// Loads a model from a file, it checks for either .fbx or .obj as the file extension and tries to load that.
        /// </summary>
        /// <param name="filename">Path to the model file.</param>
        /// <returns>Returns the populated Model class or null if it could not be found.</returns>
        public static Model Load(String filename)
        {
            // 1.) If we find a .fbx then load that, or if it can't be found try .fbx.comp instead
            if (File.Exists(FileUtils.ChangeExtension(filename, "fbx")) || File.Exists(FileUtils.ChangeExtension(filename, "fbx.comp")))
                return LoadFromFBX(filename);

            // 2.) ... or try a .obj
            if (File.Exists(FileUtils.ChangeExtension(filename, "obj")))
                return LoadFromOBJ(filename);

            // Give up!
            Console.WriteLine("Warning: Model " + filename + " not found!");
            return null;
        }

        public void Render(ref Matrix4 matrix)
        {
            Render(ref matrix, null);
        }
        public void Render(ref Matrix4 matrix, LightManager.LightSetup light_setup)
        {
            Render(ref matrix, light_setup, null, null);
        }

        public delegate Shader CustomShaderSelectionDelegate(ModelPart part, Shader shader);
        // Return false to skip the render
        public delegate bool CustomRenderDelegate(ModelPart part);
        /// <summary>
        /// Renders a model with the specified world transform matrix. This is only applied to the parts which themselves don't have
        /// any transform
        /// </summary>
        /// <param name="matrix">The transform matrix to apply</param>
        public void Render(ref Matrix4 matrix, LightManager.LightSetup light_setup, CustomShaderSelectionDelegate custom_shader, CustomRenderDelegate custom_render)
        {
            foreach (ModelPart part in Parts)
            {
                Matrix4 transform = matrix * part.Matrix;
                RenderStateManager.SetWorldMatrix(ref transform);

                // The mask is applied once, so the shader choice and the light uniforms both see
                // the same reduced features.
                Shaders.RenderingFeatures rendering_features = part.RenderingFeatures & Shaders.AllowedRenderingFeatures;

                if (custom_shader != null)
                    Shader.ActiveShader = custom_shader(part, LightManager.SelectShader(rendering_features));
                else
                    Shader.ActiveShader = LightManager.SelectShader(rendering_features);

                // Depth write is set for every part so state from the previous draw does not carry
                // over.
                if (part.DisableDepthWrite)
                {
                    RenderStateManager.SetDepthWrite(false);
                }
                else
                {
                    RenderStateManager.SetDepthWrite(true);
                }

                if (light_setup != null)
                    LightManager.SetLightUniforms(light_setup, rendering_features, ref matrix, part.MaterialData);
                else
                    LightManager.SetLightUniformsForNoLighting();

                RenderStateManager.SetNoTextureTransforms();
                // Textures always go to units 0, 1 and 2; missing ones are passed as null.
                Shader.ActiveShader.SetUniform(Shader.ShaderUniform.Texture0, 0, part.DiffuseTex);
                Shader.ActiveShader.SetUniform(Shader.ShaderUniform.Texture1, 1, part.BumpTex);
                Shader.ActiveShader.SetUniform(Shader.ShaderUniform.Texture2, 2, part.AOTex);

                // The delegate runs after all state is bound, so it can adjust uniforms. Returning
                // false skips only this part's draw.
                if (custom_render != null)
                {
                    if (!custom_render(part))
                        continue;
                }

                part.ModelPrim.Render();
                
                // Leaves depth writes on for whatever is drawn after this part.
                if (part.DisableDepthWrite) RenderStateManager.SetDepthWrite(true);
            }
        }

        /// <summary>
        /// Renders multiple instances of a model. Note that all the shader uniforms are updated on each instance.
        /// </summary>
        /// <param name="numInstances">Number of instances to render. Make sure it's whatever the array length is.</param>
        /// <param name="matrices">Array of transform matrices to apply</param>
        /// <param name="light_setups">Array of light setups to apply per instance</param>
        public void RenderMany(int numInstances, ref Matrix4[] matrices, LightManager.LightSetup[] light_setups)
        {
            RenderMany(numInstances, ref matrices, light_setups, null, null, null);
        }

        /// <summary>
        /// Renders multiple instances of a model. Note that all the shader uniforms are updated on each instance.
        /// </summary>
        /// <param name="numInstances">Number of instances to render. Make sure it's whatever the array length is.</param>
        /// <param name="matrices">Array of transform matrices to apply</param>
        /// <param name="light_setups">Array of light setups to apply per instance</param>
        public void RenderMany(int numInstances, ref Matrix4[] matrices, LightManager.LightSetup[] light_setups, CustomShaderSelectionDelegate custom_shader, CustomRenderDelegate custom_render, Vector2[] uvOffsets)
        {
            foreach (ModelPart part in Parts)
            {
                Shaders.RenderingFeatures rendering_features = part.RenderingFeatures & Shaders.AllowedRenderingFeatures;

                if (custom_shader != null)
                    Shader.ActiveShader = custom_shader(part, LightManager.SelectShader(rendering_features));
                else
                    Shader.ActiveShader = LightManager.SelectShader(rendering_features);

                if (part.DisableDepthWrite)
                {
                    RenderStateManager.SetDepthWrite(false);
                }
                else
                {
                    RenderStateManager.SetDepthWrite(true);
                }

                // Without light setups, the no-lighting uniforms are set once per part; with them,
                // SetLightUniforms runs for every instance.
                if (light_setups == null)
                    LightManager.SetLightUniformsForNoLighting();

                RenderStateManager.SetNoTextureTransforms();
                Shader.ActiveShader.SetUniform(Shader.ShaderUniform.Texture0, 0, part.DiffuseTex);
                Shader.ActiveShader.SetUniform(Shader.ShaderUniform.Texture1, 1, part.BumpTex);
                Shader.ActiveShader.SetUniform(Shader.ShaderUniform.Texture2, 2, part.AOTex);

                for (int i = 0; i < numInstances; i++)
                {
                    Matrix4 transform = matrices[i] * part.Matrix;
                    RenderStateManager.SetWorldMatrix(ref transform);
                    
                    if (light_setups != null)
                    {
                        LightManager.SetLightUniforms(light_setups[i], rendering_features, ref matrices[i], part.MaterialData);
                    }

                    if (custom_render != null)
                    {
                        // Returning false skips only this instance.
                        if (!custom_render(part))
                            continue;
                    }

                    if (uvOffsets != null)
                        Shader.ActiveShader.SetUniform(Shader.ShaderUniform.TexCoord0OffsetScale, new Vector4(uvOffsets[i], 1.0f, 1.0f));

                    
                    part.ModelPrim.Render();
                }
                if (part.DisableDepthWrite) RenderStateManager.SetDepthWrite(true);
            }
        }

        /// <summary>
        /// Returns the model's name
        /// </summary>
        /// <returns>Name of model as string</returns>
        public override String ToString()
        {
            return "Model " + Name;
        }

        /// <summary>
        /// Fetches a count of the number of vertices for this model. Can be used for estimating complexity of scenes.
        /// </summary>
        /// <returns></returns>
        public int GetVertCount()
        {
            int count = 0;
            // Throws once Dispose has cleared ModelPrim.
            foreach (ModelPart part in Parts) count += part.ModelPrim.GetVertCount();
            return count;
        }

        public void DisableDepthWrites()
        {
            foreach (ModelPart part in Parts) part.DisableDepthWrite = true;
        }

        /// <summary>
        /// Creates a copy of this model where the texture of a part is replaced by a different one
        /// </summary>
        /// <param name="index">Index of the model part</param>
        /// <param name="tex">Replacement texture</param>
        /// <returns>The new model which shares vertices with the old one</returns>
        public Model CreateCopyWithReplacedTexture(int index, HSTexture tex)
        {
            // The copy registers under Name + "_Replace", so every copy of one model gets the same
            // name. VertCount and VertCopy are not copied.
            Model new_model = new Model(Name + "_Replace");
            new_model.minBounds = minBounds;
            new_model.maxBounds = maxBounds;

            foreach (ModelPart part in Parts)
            {
                ModelPart new_part = new ModelPart();
                new_model.Parts.Add(new_part);

                new_part.Name = part.Name;
                new_part.Matrix = part.Matrix;
                new_part.DiffuseTex = part.DiffuseTex;
                new_part.BumpTex = part.BumpTex;
                new_part.AOTex = part.AOTex;
                new_part.ModelPrim = part.ModelPrim;
                new_part.RenderingFeatures = part.RenderingFeatures;
                new_part.MaterialData = part.MaterialData;
                new_part.minBounds = part.minBounds;
                new_part.maxBounds = part.maxBounds;
                new_part.DisableDepthWrite = part.DisableDepthWrite;
            }

            // An out-of-range index returns a copy with no texture replaced.
            if (index >= 0 && index < new_model.Parts.Count)
                new_model.Parts[index].DiffuseTex = tex;

            return new_model;
        }

        /// <summary>
        /// Writes the model to a binary file. This is much quicker than loading from the .fbx or .obj.
        /// </summary>
        /// <param name="filename">Path to the file</param>
        public void WriteBinary(String filename)
        {
            // Strings are written length-prefixed in ASCII. File.OpenWrite does not truncate an
            // existing file, so bytes past the new end remain. Those bytes are never read back
            // because every section is counted.
            BinaryWriter file = new BinaryWriter(File.OpenWrite(filename), Encoding.ASCII);

            // The field order must match ReadFromBinary exactly; the format has no tags or
            // offsets.
            file.Write(BinaryFileVersion);
            file.Write(Name);
            file.Write(minBounds.X);
            file.Write(minBounds.Y);
            file.Write(minBounds.Z);
            file.Write(maxBounds.X);
            file.Write(maxBounds.Y);
            file.Write(maxBounds.Z);

            file.Write(Parts.Count);

            foreach (ModelPart part in Parts)
            {
                file.Write(part.Name);
                file.Write((uint)part.RenderingFeatures);
                // A float is always written, -1 when the part has no specular lighting, so the
                // record layout does not depend on the flags.
                if ((part.RenderingFeatures & Shaders.RenderingFeatures.SpecularLighting) != 0)
                    file.Write(part.MaterialData.SpecularPower);
                else
                    file.Write(-1.0f);
                // Written as 1 or 0; ReadFromBinary treats any non-zero value as true.
                file.Write(part.DisableDepthWrite ? 1 : 0);
                // The order is AO, diffuse, bump, and an empty name marks a missing texture.
                // ReadFromBinary resolves names without the fixed prefix against the binary file's
                // directory.
                file.Write(part.AOTex != null ? part.AOTex.Name : "");
                file.Write(part.DiffuseTex != null ? part.DiffuseTex.Name : "");
                file.Write(part.BumpTex != null ? part.BumpTex.Name : "");

                file.Write(part.minBounds.X);
                file.Write(part.minBounds.Y);
                file.Write(part.minBounds.Z);
                file.Write(part.maxBounds.X);
                file.Write(part.maxBounds.Y);
                file.Write(part.maxBounds.Z);

                // Only the first VertCount entries of VertCopy are written. Parts from LoadFromOBJ
                // or CreateCopyWithReplacedTexture have VertCount 0 and are stored with no
                // vertices.
                file.Write(part.VertCount);
                for (int i = 0; i < part.VertCount; i++)
                {
                    // Each vertex is ten floats plus one uint colour, 44 bytes; the tangent is not
                    // stored.
                    file.Write(part.VertCopy[i].Position.X);
                    file.Write(part.VertCopy[i].Position.Y);
                    file.Write(part.VertCopy[i].Position.Z);
                    file.Write(part.VertCopy[i].Normal.X);
                    file.Write(part.VertCopy[i].Normal.Y);
                    file.Write(part.VertCopy[i].Normal.Z);
                    file.Write(part.VertCopy[i].TexCoords0.X);
                    file.Write(part.VertCopy[i].TexCoords0.Y);
                    file.Write(part.VertCopy[i].TexCoords1.X);
                    file.Write(part.VertCopy[i].TexCoords1.Y);
                    file.Write(part.VertCopy[i].Colour);
                }
                // Each part ends with 20 zeroed spare bytes, which ReadFromBinary skips as five
                // ints.
                for (int i = 0; i < 5; i++) file.Write(0);
            }

            file.Close();
        }

        /// <summary>
        /// Reads a binary file written by WriteBinary.
        /// </summary>
        /// <param name="filename">Path to the binary file</param>
        /// <returns>Returns the populated Model or null if it failed</returns>
        public static Model ReadFromBinary(String filename)
        {
            BinaryReader file = new BinaryReader(File.OpenRead(filename), Encoding.ASCII);

            // Read and check version number
            int fileVersion = file.ReadInt32();
            // Files that are too new or too old both return null, so LoadFromFBX falls back to the
            // .fbx.
            if (fileVersion > BinaryFileVersion || fileVersion < MinSupportedBinaryFileVersion)
            {
                file.Close();
                return null;
            }

            // Create a model and populate it with the stored parts
            Model model = new Model(file.ReadString() /*Name*/);

            model.minBounds.X = file.ReadSingle();
            model.minBounds.Y = file.ReadSingle();
            model.minBounds.Z = file.ReadSingle();
            model.maxBounds.X = file.ReadSingle();
            model.maxBounds.Y = file.ReadSingle();
            model.maxBounds.Z = file.ReadSingle();

            model.Parts = new List<ModelPart>();

            int num_parts = file.ReadInt32();

            for (int i = 0; i < num_parts; ++i)
            {
                ModelPart part = new ModelPart();
                model.Parts.Add(part);

                // Version 1003 files store neither the part name nor the depth-write flag. Such
                // parts keep an empty name and depth writes on.
                if (fileVersion > MinSupportedBinaryFileVersion)
                    part.Name = file.ReadString();

                part.RenderingFeatures = (Shaders.RenderingFeatures)file.ReadUInt32();
                if ((part.RenderingFeatures & Shaders.RenderingFeatures.SpecularLighting) != 0)
                {
                    part.MaterialData = new LightManager.MaterialData();
                    part.MaterialData.SpecularPower = file.ReadSingle();
                }
                else
                    file.ReadSingle();
                if (fileVersion > MinSupportedBinaryFileVersion)
                    part.DisableDepthWrite = file.ReadInt32() == 0 ? false : true;
                // Load textures (could be an AO map, diffuse and bump texture indicated by paths. They can both be null
                string tex = file.ReadString();
                if (tex.Length > 0)
                    if (tex.StartsWith("/Applica"))
                        part.AOTex = HSTexture.LoadFromPNG(tex, PixelFormat.None /*We don't use 16-bit colour so it's not worth it*/);
                    else
                    {
                        tex = FileUtils.GetDirectoryName(filename) + "/" + tex.TrimStart('/');
                        part.AOTex = HSTexture.LoadFromPNG(tex, PixelFormat.None /*We don't use 16-bit colour so it's not worth it*/);
                    }
                tex = file.ReadString();
                if (tex.Length > 0)
                    if (tex.StartsWith("/Applica"))
                        part.DiffuseTex = HSTexture.LoadFromPNG(tex, PixelFormat.None /*We don't use 16-bit colour so it's not worth it*/);
                    else
                    {
                        tex = FileUtils.GetDirectoryName(filename) + "/" + tex.TrimStart('/');
                        part.DiffuseTex = HSTexture.LoadFromPNG(tex, PixelFormat.None /*We don't use 16-bit colour so it's not worth it*/);
                    }

                tex = file.ReadString();
                if (tex.Length > 0)
                    if (tex.StartsWith("/Applica"))
                        part.BumpTex = HSTexture.LoadFromPNG(tex, PixelFormat.None /*We don't use 16-bit colour so it's not worth it*/);
                    else
                    {
                        tex = FileUtils.GetDirectoryName(filename) + "/" + tex.TrimStart('/');
                        part.BumpTex = HSTexture.LoadFromPNG(tex, PixelFormat.None /*We don't use 16-bit colour so it's not worth it*/);
                    }

                part.minBounds = new Vector3(file.ReadSingle(), file.ReadSingle(), file.ReadSingle());
                part.maxBounds = new Vector3(file.ReadSingle(), file.ReadSingle(), file.ReadSingle());

                // Load vertex data
                part.VertCount = file.ReadInt32();
                // Tangent is not part of the stored record, so it keeps its default value here.
                part.ModelPrim = new HSPrimitive(VertexPCNAT2.Format, HSPrimitive.PrimitiveType.Triangles);
                part.VertCopy = new VertexPCNAT2[part.VertCount];
                for (int v = 0; v < part.VertCount; v++)
                {
                    part.VertCopy[v].Position = new Vector3(file.ReadSingle(), file.ReadSingle(), file.ReadSingle());
                    part.VertCopy[v].Normal = new Vector3(file.ReadSingle(), file.ReadSingle(), file.ReadSingle());
                    part.VertCopy[v].TexCoords0 = new Vector2(file.ReadSingle(), file.ReadSingle());
                    part.VertCopy[v].TexCoords1 = new Vector2(file.ReadSingle(), file.ReadSingle());
                    part.VertCopy[v].Colour = file.ReadUInt32();
                }
                // VertCopy is kept so the model can be written out again by WriteBinary.
                part.ModelPrim.SetData(ref part.VertCopy, part.VertCount);

                // Names containing the word glow wont have depth writes.
                if (part.Name.Contains("glow") || part.Name.Contains("Glow"))
                    part.DisableDepthWrite = true;

                // Read addition 20 bytes of spare bytes
                for (int v = 0; v < 5; v++) file.ReadInt32();
            }

            file.Close();

            // If we have more than one part then draw the parts from furthest to nearest for proper transparency handling
            if (model.Parts.Count > 1)
                model.Parts.Sort((x, y) => (x.maxBounds.Z + x.minBounds.Z).CompareTo(y.maxBounds.Z + y.minBounds.Z));

            return model;
        }

        // Called with the loaded vertices of each part so that lighting can be applied to them
        public delegate void LightingCallback(ref VertexPCNAT2[] verts, int num_verts);

        // FBX is a silly file format with everything overlapping and linked all over the place
        // We need the extra classes to fill in all the various parts as we're parsing it, 
        // Because the graph of stuff overlaps so much we can't insert things directly into their
        // relevant parts as the parts they point to aren't guaranteed to be in the graph yet.
        // This is solved by parsing the whole lot into a type of collate graph which we then 
        // convert to the desired structures afterwards

        // Base class for the following
        class FBXObject
        {
            public String Name;			// Model name after any renaming
            public String ID;
            public List<FBXObject> Children = new List<FBXObject>();
        };

        // Texture extends this to store which UV channel it uses, and the loaded texture
        class FBXTexture : FBXObject
        {
            public HSTexture Texture;
            public String UVSetName;
        };

        // Material extends this to store pointers to textures.
        class FBXMaterial : FBXObject
        {
            public FBXTexture DiffuseTex;
            public FBXTexture BumpTex;
            public FBXTexture AOTex;
            public LightManager.MaterialData MatData;
            public Shaders.RenderingFeatures RenderingFeatures = Shaders.RenderingFeatures.None;
        };

        // Part extends this to collate the triangles which share the same texture/material
        // We pull out and reorder the vertices and indices in a further stage
        class FBXGeometryPart
        {
            /// <summary>
            /// May hold spare capacity beyond NumVertices.
            /// </summary>
            public VertexPCNAT2[] Vertices;			        // Temporary vertices collated with the correct indices for faster loading
            public int NumVertices = 0;
            public int MatIndex = -1;				        // Material index
            public int TexIndex = -1;				        // Texture index
            public int NumUVSets = 0;				        // Number of UVs we found, we try to limit ourselves to 2
            public String[] UVSetNames = new String[MaxFBXUVSets];
        };

        class FBXGeometry : FBXObject
        {
            public List<FBXGeometryPart> Parts = new List<FBXGeometryPart>();
        };

        class FBXModel : FBXObject
        {
            public Matrix4 Matrix;			//< The transform for the whole thing!
        };

        // FBX sets an enum to determine how the various euler rotation angles should be applied
        enum FBXRotationOrder
        {	// Not used :)
	        EulerXYZ,
	        EulerXZY,
	        EulerYZX,
	        EulerYXZ,
	        EulerZXY,
	        EulerZYX,
	        SphericXYZ
        };

        // Maximum number of UV sets we load
        const int MaxFBXUVSets = 2;

        /// <summary>
        /// Load and parse an FBX file (only supports binary ones). Supports meshes, textures, and materials
        /// </summary>
        /// <param name="filename">Path to .fbx file</param>
        /// <returns>A populated model of the data in the FBX</returns>
        public static Model LoadFromFBX(String filename, LightingCallback lighting_function = null)
        {
            filename = FileUtils.ChangeExtension(filename, "fbx");
            // Check for compressed version first and use that if present
            if (File.Exists(filename + ".comp"))
            {
                bool useComp = true;

                if (File.Exists(filename))
                {
                    var fileInfo = new FileInfo(filename);
                    var compInfo = new FileInfo(filename + ".comp");
                    // The binary is used when it is at least as new as the .fbx; a tie favours the
                    // binary.
                    useComp = fileInfo.LastWriteTime <= compInfo.LastWriteTime;
                }

                if (useComp)
                {
                    // A version outside the supported range gives null and falls through to
                    // parsing the .fbx. The binary path skips the asset-set lookup and never calls
                    // lighting_function.
                    Model ret = ReadFromBinary(filename + ".comp");
                    if (ret != null)
                        return ret;
                }
            }

            Console.Write("Loading Model from " + filename + "\n");
            Model model;

            // No comp file found so try loading from the .fbx
            if (AssetSet.CurrentAssetSet != null)
            {
                model = AssetSet.CurrentAssetSet.GetNamedAsset<Model>(filename);
                if (model != null)
                    return model;
            }

            // The constructor registers the model under the .fbx path before parsing starts.
            model = new Model(filename);
            // The trailing '/' is removed so the joins below produce a single separator.
            String currentdir = FileUtils.GetDirectoryName(filename).TrimEnd('/');

            // Parse the FBX file
            FBXReader fbx = new FBXReader(filename);

            // fbx.Version is broken for fbx versions below 7200
            int version = fbx.Root["FBXHeaderExtension"]["FBXVersion"].GetValueAsInt(0);

            // Build fbx template structure for later use
            FBXReader.Element definitions = fbx.Root["Definitions"];
            Dictionary<String, FBXReader.Element> templates = new Dictionary<String, FBXReader.Element>();

            foreach (FBXReader.Element template in definitions.ChildrenWithName("ObjectType"))
            {
                templates.Add(template.Values[0], template);
            }


            // Build a collated structure of what everything is and who points to what in blender
            FBXReader.Element objectsElem = fbx.Root["Objects"];
            Dictionary<String, FBXObject> objects = new Dictionary<string, FBXObject>();
            foreach (FBXReader.Element element in objectsElem.Children)
            {
                // Older files have different SDK compat for the attributes
                String objectType = element.Name;
                // Elements from 7200 on carry ID, name and class values. Older ones carry name and
                // class, and the name doubles as the ID. objects.Add throws on a duplicate ID, so
                // older files need unique object names.
                String type, name, attrs;
                if (version < 7200)
                {
                    name = element.Values.Length > 0 ? element.Values[0] : "NoName";
                    attrs = element.Values.Length > 1 ? element.Values[1] : "";
                    type = name; // Use the name as a type ID, doesn't appear to be XML stuff in older files
                }
                else
                {
                    type = element.Values.Length > 0 ? element.Values[0] : "NoID";
                    name = element.Values.Length > 1 ? element.Values[1] : "NoName";
                    attrs = element.Values.Length > 2 ? element.Values[2] : "";
                }

                // Older files require different template types and lookup methods
                FBXReader.Element templateRef = null;
                String propertiesName = version >= 7200 ? "Properties70" : "Properties60";
                // This is the index of the value inside a property entry. Properties70 entries
                // carry name, type, label and flags before it; Properties60 entries carry name,
                // type and flags.
                int valueOffset = version >= 7200 ? 4 : 3;
                int propsLetter = version >= 7200 ? 70 : 60;

                if (templates.ContainsKey(objectType))
                {
                    FBXReader.Element template = templates[objectType];
                    if (template["PropertyTemplate"] != null)
                        templateRef = template["PropertyTemplate"][propertiesName];
                }

                if (objectType.ToLower() == "texture")
                {
                    FBXReader.Element props = element[propertiesName];
                    FBXTexture tex = new FBXTexture();
                    tex.Name = name;
                    tex.ID = type;

                    FBXReader.Element uvSet = props.FindChildProperty("UVSet", templateRef, propsLetter);
                    if (uvSet != null) tex.UVSetName = uvSet.Values[valueOffset];
                    // The '/' prepended for older files is removed again by the TrimStart below.
                    String relName = version >= 7200 ? element["RelativeFilename"].Values[0] : ("/" + element["Filename"].Values[0]);
                    String fname = relName;
                    // Paths starting with either prefix are cut to the bare file name, so the
                    // texture must sit beside the model. Example: "../../art/wood.png" loads
                    // currentdir + "/wood.png". Other relative paths resolve under the model's
                    // directory.
                    if (relName.StartsWith("../../") || relName.StartsWith("../PSSGames"))
                    {
                        fname = Path.GetFileName(relName);
                    }
                    // HACK to fix linux
                    fname = fname.TrimStart('/');
                    // Every texture element is loaded here, whether or not a part uses it later.
                    tex.Texture = HSTexture.LoadFromPNG(currentdir + "/" + fname, PixelFormat.None /*We don't use 16-bit colour so it's not worth it*/);
                    objects.Add(tex.ID, tex);
                }
                if (objectType.ToLower() == "material")
                {
                    FBXReader.Element props = element[propertiesName];
                    FBXMaterial mat = new FBXMaterial();
                    mat.Name = name;
                    mat.ID = type;

                    // Lambert turns on lighting. Phong turns on lighting and specular, with power
                    // from ShininessExponent (0 when that is missing). Any other shading model
                    // sets no lighting flags and leaves MatData null.
                    String modelName = element["ShadingModel"].Values[0].ToLower();
                    if (modelName == "lambert")
                    {
                        mat.RenderingFeatures |= Shaders.RenderingFeatures.Lighting;
                    }
                    else if (modelName == "phong")
                    {
                        mat.RenderingFeatures |= Shaders.RenderingFeatures.Lighting | Shaders.RenderingFeatures.SpecularLighting;
                        mat.MatData = new LightManager.MaterialData();
                        FBXReader.Element shininess = props.FindChildProperty("ShininessExponent", templateRef, propsLetter);
                        if (shininess != null)
                            mat.MatData.SpecularPower = shininess.GetValueAsFloat(valueOffset);
                        else
                            mat.MatData.SpecularPower = 0.0f;
                    }
                    objects.Add(mat.ID, mat);
                }

                FBXModel mod = null;
                if (objectType.ToLower() == "model")
                {
                    FBXReader.Element props = element[propertiesName];
                    FBXModel model1 = new FBXModel();
                    model1.Name = name;
                    model1.ID = type;

                    mod = model1;

                    // Read properties which describe the transform
                    Vector3 trans = props.FindChildProperty("Lcl Translation", templateRef, propsLetter).GetValuesAsVector3(valueOffset);
                    Vector3 rot = props.FindChildProperty("Lcl Rotation", templateRef, propsLetter).GetValuesAsVector3(valueOffset);
                    Vector3 scale = props.FindChildProperty("Lcl Scaling", templateRef, propsLetter).GetValuesAsVector3(valueOffset);

                    // Python "PRE_ROT", "ROT", "POST_ROT" are ignored :(
                    Matrix4 rotation;
                    // The stored value maps to the enum in declaration order. SphericXYZ and
                    // unknown values throw.
                    switch ((FBXRotationOrder)props.FindChildProperty("RotationOrder", templateRef, propsLetter).GetValueAsInt(valueOffset))
                    {
                        case FBXRotationOrder.EulerXYZ:
                            rotation = Matrix4.RotationXyz(rot);
                            break;
                        case FBXRotationOrder.EulerXZY:
                            rotation = Matrix4.RotationXzy(rot);
                            break;
                        case FBXRotationOrder.EulerYXZ:
                            rotation = Matrix4.RotationYxz(rot);
                            break;
                        case FBXRotationOrder.EulerYZX:
                            rotation = Matrix4.RotationYzx(rot);
                            break;
                        case FBXRotationOrder.EulerZXY:
                            rotation = Matrix4.RotationZxy(rot);
                            break;
                        case FBXRotationOrder.EulerZYX:
                            rotation = Matrix4.RotationZyx(rot);
                            break;
                        default:
                            throw new Exception("Unsupported rotation order!");
                    }
                    model1.Matrix = Matrix4.Translation(trans) * rotation * Matrix4.Scale(scale);
                    model1.Matrix = Matrix4.Identity;
                    objects.Add(model1.ID, model1);
                }
                if (objectType.ToLower() == "geometry" || (version < 7200 && objectType.ToLower() == "model" && attrs.ToLower() == "mesh"))
                {
                    FBXGeometry geo = new FBXGeometry();
                    geo.Name = name;
                    geo.ID = type;

                    // Read list of materials
                    int[] mat_ids = new int[1] { -1 };
                    FBXReader.Element matsElem = element["LayerElementMaterial"];
                    if (matsElem != null)
                    {
                        if (matsElem["MappingInformationType"].Values[0].ToLower() == "allsame")
                        {
                            mat_ids[0] = matsElem["Materials"].GetValueAsInt(0);
                        }
                        else if (matsElem["MappingInformationType"].Values[0].ToLower() == "bypolygon")
                        {
                            // Get all the material ids
                            if (matsElem["ReferenceInformationType"].Values[0].ToLower() != "indextodirect")
                                throw new Exception("Unknown reference type for material list");

                            FBXReader.Element mat_ids_elem = matsElem["Materials"];
                            mat_ids = new int[mat_ids_elem.Values.Length];
                            for (int i = 0; i < mat_ids.Length; i++)
                            {
                                mat_ids[i] = mat_ids_elem.GetValueAsInt(i);
                            }
                        }
                        else
                        {
                            throw new Exception("Unknown mapping type for material list");
                        }
                    }

                    // Read list of textures
                    int[] tex_ids = new int[1] { -1 };
                    FBXReader.Element texElem = element["LayerElementTexture"];
                    if (texElem != null)
                    {
                        if (texElem["MappingInformationType"].Values[0].ToLower() == "allsame")
                        {
                            tex_ids[0] = texElem["TextureId"].GetValueAsInt(0);
                        }
                        else if (texElem["MappingInformationType"].Values[0].ToLower() == "bypolygon")
                        {
                            // Get all the texture ids 
                            if (texElem["ReferenceInformationType"].Values[0].ToLower() != "indextodirect")
                                throw new Exception("Unknown reference type for texture list");

                            FBXReader.Element tex_ids_elem = texElem["TextureId"];
                            tex_ids = new int[tex_ids_elem.Values.Length];
                            for (int i = 0; i < tex_ids.Length; i++)
                            {
                                tex_ids[i] = tex_ids_elem.GetValueAsInt(i);
                            }
                        }
                        else
                        {
                            throw new Exception("Unknown mapping type for texture list");
                        }
                    }

                    // Vertex positions
                    FBXReader.Element vertices = element["Vertices"];
                    FBXReader.Element indices = element["PolygonVertexIndex"];

                    int num_vertices = vertices.Values.Length / 3;		// Array of vector3's
                    int num_indices = indices.Values.Length;			// Part of array of int's, not continuous

                    // Load UV's - first count how many UV channels, we can deal with MaxFBXUVSets but no more
                    int max_vertices = Math.Max(num_vertices, num_indices);

                    int num_uvs = 0;
                    // With only one UV layer, row 1 stays zero, so every vertex gets TexCoords1 of
                    // (0, 0).
                    Vector2[,] uvs = new Vector2[Model.MaxFBXUVSets, max_vertices];
                    var UVSetNames = new String[Model.MaxFBXUVSets];
                    bool[] valuesPerPolyUV = new bool[Model.MaxFBXUVSets];

                    for (int i = 0; i < Model.MaxFBXUVSets; i++)
                    {
                        for (int j = 0; j < max_vertices; j++)
                        {
                            uvs[i, j] = Vector2.Zero;
                        }
                    };

                    foreach (FBXReader.Element uvElem in element.ChildrenWithName("LayerElementUV"))
                    {

                        if (num_uvs >= Model.MaxFBXUVSets)
                            throw new Exception("Too many UV sets on model!");

                        UVSetNames[num_uvs] = uvElem["Name"].Values[0];

                        // Check for both, blender doesn't export as ByPolygonVertex for some reason :(
                        if (uvElem["MappingInformationType"].Values[0] != "ByPolygonVertex" && uvElem["MappingInformationType"].Values[0] != "ByVertice"
                            || (uvElem["ReferenceInformationType"].Values[0] != "IndexToDirect" && uvElem["ReferenceInformationType"].Values[0] != "Direct"))
                            throw new Exception("Unsupported UV mapping type");

                        // ByPolygonVertex data is indexed per corner, ByVertice data per control
                        // point.
                        valuesPerPolyUV[num_uvs] = uvElem["MappingInformationType"].Values[0] != "ByVertice";

                        FBXReader.Element uvs_elem = uvElem["UV"];
                        if (uvElem["ReferenceInformationType"].Values[0] == "Direct")
                        {
                            // Can use the values directly
                            for (int i = 0; i < uvs_elem.Values.Length / 2; i++)
                            {
                                uvs[num_uvs, i] = uvs_elem.GetValuesAsVector2(i * 2);
                                uvs[num_uvs, i].Y = 1.0f - uvs[num_uvs, i].Y;
                            }
                        }
                        else    // IndexToDirect
                        {
                            // Use the index list to refine the final list
                            FBXReader.Element uv_index_elem = uvElem["UVIndex"];
                            for (int i = 0; i < uv_index_elem.Values.Length; i++)
                            {
                                int uv_index = uv_index_elem.GetValueAsInt(i);
                                // A negative UV index is treated as index 0.
                                if (uv_index < 0) uv_index = 0;
                                uvs[num_uvs, i] = uvs_elem.GetValuesAsVector2(uv_index * 2);
                                uvs[num_uvs, i].Y = 1.0f - uvs[num_uvs, i].Y;
                            }
                        }
                        num_uvs++;
                    }


                    // Normals
                    Vector3[] normals = new Vector3[max_vertices];
                    for (int i = 0; i < max_vertices; i++)
                    {
                        normals[i] = Vector3.Zero;
                    }

                    // With no normal layer, all normals stay zero.
                    bool valuesPerPolyNormal = true;
                    FBXReader.Element normalElem = element["LayerElementNormal"];
                    if (normalElem != null)
                    {
                        if (normalElem["MappingInformationType"].Values[0] != "ByPolygonVertex" && normalElem["MappingInformationType"].Values[0] != "ByVertice"
                            || (normalElem["ReferenceInformationType"].Values[0] != "IndexToDirect" && normalElem["ReferenceInformationType"].Values[0] != "Direct"))
                            throw new Exception("Unsupported normal mapping type");

                        valuesPerPolyNormal = normalElem["MappingInformationType"].Values[0] != "ByVertice";

                        FBXReader.Element normals_elem = normalElem["Normals"];
                        if (normalElem["ReferenceInformationType"].Values[0] == "Direct")
                        {
                            for (int i = 0; i < normals_elem.Values.Length / 3; i++)
                            {
                                // Direct normals are normalized here; indexed normals are used as
                                // stored.
                                normals[i] = normals_elem.GetValuesAsVector3(i * 3).Normalize();
                            }
                        }
                        else    // IndexToDirect
                        {
                            FBXReader.Element normal_index_elem = normalElem["NormalsIndex"];
                            for (int i = 0; i < normal_index_elem.Values.Length; i++)
                            {
                                int normal_index = normal_index_elem.GetValueAsInt(i);
                                normals[i] = normals_elem.GetValuesAsVector3(normal_index * 3);
                            }
                        }
                    }

                    // Reassemble the final vertices - FBX exports the polys quads on Max quite often
                    var meshParts = new Dictionary<uint, FBXGeometryPart>();
                    int[] vert_set = new int[16];	    // Vertices in a polygon in reverse order (complete poly)
                    int[] vert_set_indices = new int[16];
                    int current_vert_set = 0;
                    int current_poly = 0;
                    for (int i = 0; i < num_indices; i++)
                    {
                        int index = indices.GetValueAsInt(i);
                        bool is_end_of_poly = false;
                        // The last corner of each polygon is stored as the bitwise complement of
                        // its index, so -1 - index recovers it. Example: a quad over control
                        // points 0,1,2,3 is stored as 0,1,2,-4.
                        if (index < 0)	// Negative values are end of poly delimiters
                        {
                            index = -1 - index;
                            is_end_of_poly = true;
                        }

                        // Collate vertices
                        if (current_vert_set >= vert_set.Length)
                        {
                            Array.Resize(ref vert_set, vert_set.Length + 16);
                            Array.Resize(ref vert_set_indices, vert_set_indices.Length + 16);
                        }

                        // i is the corner's position in PolygonVertexIndex. ByPolygonVertex
                        // normals and UVs are looked up by it, and ByVertice ones by the
                        // control-point index held in vert_set.
                        vert_set_indices[current_vert_set] = i;		// Need this for recovering the uv's, which are arranged by polygon
                        vert_set[current_vert_set++] = index;

                        if (is_end_of_poly)
                        {
                            // Time to add the poly's vertices to the final vertex list
                            int num_poly_verts = (current_vert_set - 2) * 3;	// Find the number of triangulated verts we're adding

                            // Find the relevant geometry part
                            int texId = tex_ids[current_poly % tex_ids.Length];
                            int matId = mat_ids[current_poly % mat_ids.Length];

                            // Build an identifier key based upon the texture and material ID - 24b tex id and 16b material id would be better
                            uint thisPartcode = (uint)(texId << 16 | (matId & 0xFFFF));

                            FBXGeometryPart thisPart = null;
                            if (meshParts.ContainsKey(thisPartcode))
                            {
                                thisPart = meshParts[thisPartcode];
                            }
                            else
                            {
                                thisPart = new FBXGeometryPart();
                                thisPart.TexIndex = texId;
                                thisPart.MatIndex = matId;

                                // Reserve at least 64
                                thisPart.Vertices = new VertexPCNAT2[Math.Max(64, num_poly_verts)];
                                thisPart.NumVertices = 0;
                                thisPart.NumUVSets = num_uvs;
                                for (int u = 0; u < num_uvs; u++)
                                {
                                    thisPart.UVSetNames[u] = UVSetNames[u];
                                }

                                meshParts.Add(thisPartcode, thisPart);
                            }

                            // Need some spare space
                            if (thisPart.NumVertices + num_poly_verts >= thisPart.Vertices.Length)
                            {
                                // Capacity grows by half its current size, and by at least 64
                                // slots.
                                Array.Resize(ref thisPart.Vertices, thisPart.Vertices.Length + Math.Max(thisPart.Vertices.Length / 2, 64));
                            }
                            VertexPCNAT2[] verts = thisPart.Vertices;

                            // always points 0 -> v[n-2, v[n-1]
                            // n n-1 n-2 n-3 -> 0 n-3 n-2 -> 0 n-2 n-1     (to triangulate the above)
                            // 0 v3 v2  v1 v0

                            for (int j = 2; j < current_vert_set; j++)
                            {
                                verts[thisPart.NumVertices].Position = vertices.GetValuesAsVector3(vert_set[0] * 3);
                                verts[thisPart.NumVertices].Colour = Colours.White;
                                verts[thisPart.NumVertices].Normal = normals[valuesPerPolyNormal ? vert_set_indices[0] : vert_set[0]];
                                verts[thisPart.NumVertices].TexCoords0 = uvs[0, valuesPerPolyUV[0] ? vert_set_indices[0] : vert_set[0]];
                                verts[thisPart.NumVertices].TexCoords1 = uvs[1, valuesPerPolyUV[1] ? vert_set_indices[0] : vert_set[0]];
                                thisPart.NumVertices++;
                                verts[thisPart.NumVertices].Position = vertices.GetValuesAsVector3(vert_set[j - 1] * 3);
                                verts[thisPart.NumVertices].Colour = Colours.White;
                                verts[thisPart.NumVertices].Normal = normals[valuesPerPolyNormal ? vert_set_indices[j - 1] : vert_set[j - 1]];
                                verts[thisPart.NumVertices].TexCoords0 = uvs[0, valuesPerPolyUV[0] ? vert_set_indices[j - 1] : vert_set[j - 1]];
                                verts[thisPart.NumVertices].TexCoords1 = uvs[1, valuesPerPolyUV[1] ? vert_set_indices[j - 1] : vert_set[j - 1]];
                                thisPart.NumVertices++;
                                verts[thisPart.NumVertices].Position = vertices.GetValuesAsVector3(vert_set[j] * 3);
                                verts[thisPart.NumVertices].Colour = Colours.White;
                                verts[thisPart.NumVertices].Normal = normals[valuesPerPolyNormal ? vert_set_indices[j] : vert_set[j]];
                                verts[thisPart.NumVertices].TexCoords0 = uvs[0, valuesPerPolyUV[0] ? vert_set_indices[j] : vert_set[j]];
                                verts[thisPart.NumVertices].TexCoords1 = uvs[1, valuesPerPolyUV[1] ? vert_set_indices[j] : vert_set[j]];
                                thisPart.NumVertices++;
                            }

                            current_vert_set = 0;
                            current_poly++;
                        }
                    }

                    // Dictionary enumeration order is not defined; the sort below sets the draw
                    // order.
                    geo.Parts = new List<FBXGeometryPart>(meshParts.Values);

                    // Before 7200, one Model element of class Mesh produces both the FBXModel
                    // above and this geometry. So mod is set here, and the geometry attaches to it
                    // without any connection.
                    if (version < 7200)
                    {
                        // No geometry so collate both into the same FBXModel
                        mod.Children.Add(geo);
                    }
                    else
                    {
                        objects.Add(geo.ID, geo);
                    }
                }
            }

            // Link objects up as they link to other objects. Usually mat to texture, geo to model, model to model etc... 
            FBXReader.Element connections = fbx.Root["Connections"];
            foreach (FBXReader.Element link in connections.Children)
            {
                // The values are connection type, child ID, parent ID and, for OP links, the
                // property name. Before 7200 the IDs are object names.
                String connType = link.Values[0];

                // Links that name an ID missing from objects are skipped, such as the scene root
                // or element types not parsed above.
                if (!objects.ContainsKey(link.Values[1]) || !objects.ContainsKey(link.Values[2]))
                    continue;

                FBXObject childObject = objects[link.Values[1]];
                FBXObject parentObject = objects[link.Values[2]];

                if (connType.ToLower() == "oo")
                {
                    // Object - object
                    // Must point at a new child
                    parentObject.Children.Add(childObject);
                }
                else if (connType.ToLower() == "op")
                {
                    // Object - property
                    // Put the child into the property that it says it wants
                    String propName = link.Values[3];
                    if (parentObject is FBXMaterial)
                    {
                        FBXMaterial mat = (FBXMaterial)(parentObject);

                        if (propName.ToLower() == "diffusecolor")
                        {
                            // The slot stays null when the child is not a texture.
                            mat.DiffuseTex = childObject as FBXTexture;
                        }
                        else if (propName.ToLower() == "bump")
                        {
                            mat.BumpTex = childObject as FBXTexture;
                        }
                        else if (propName.ToLower() == "emissivecolor")
                        {
                            // Emissive maps are ignored
                        }
                        else if (propName.ToLower() == "ambientcolor")
                        {
                            mat.AOTex = childObject as FBXTexture;
                        }
                    }
                }
            };

            // Create parts out of FBX models which have geometry to render
            foreach (var thisobject in objects.Values)
            {
                // Only model objects produce parts. Each geometry child yields one part per
                // texture/material pair, and a model with no geometry adds nothing.
                if (thisobject is FBXModel)
                {
                    FBXModel mod = (FBXModel)(thisobject);

                    // Locate a child material, there should only be the one used and we use the first one we find
                    // Branching off child should be a texture
                    var mats = new List<FBXMaterial>();
                    foreach (var obj in thisobject.Children)
                    {
                        if (obj is FBXMaterial)
                            mats.Add((FBXMaterial)obj);
                    }
                    var texs = new List<FBXTexture>();
                    foreach (var obj in thisobject.Children)
                    {
                        if (obj is FBXTexture)
                            texs.Add((FBXTexture)obj);
                    }

                    // Locate the child geometry!
                    foreach (var obj in thisobject.Children)
                    {
                        if (obj is FBXGeometry)
                        {
                            FBXGeometry geo = (FBXGeometry)(obj);

                            // Part is a section of the model with a unique material/texture (likely a triangle set)
                            foreach (FBXGeometryPart part in geo.Parts)
                            {
                                ModelPart newpart = new ModelPart();
                                newpart.Name = mod.Name;
                                newpart.Matrix = mod.Matrix;

                                // Store which UV channel indices in the FBX are used for DIFF, BUMP and AO
                                int[] uvIndices = new int[2];
                                for (int i = 0; i < 2; i++)
                                    uvIndices[i] = i;

                                // Material override the texture.
                                if (part.MatIndex >= 0)
                                {
                                    // MatIndex counts the materials connected to this model, in
                                    // connection order. It must be below mats.Count.
                                    FBXMaterial mat = mats[part.MatIndex];

                                    int diffIndex = 0;
                                    int bumpIndex = 0;
                                    int aoIndex = 0;

                                    if (mat.DiffuseTex != null)
                                    {
                                        newpart.DiffuseTex = mat.DiffuseTex.Texture;
                                        diffIndex = FindFBXUVSetByName(part, mat.DiffuseTex.UVSetName);
                                    }
                                    if (mat.BumpTex != null)
                                    {
                                        newpart.BumpTex = mat.BumpTex.Texture;
                                        bumpIndex = FindFBXUVSetByName(part, mat.BumpTex.UVSetName);
                                    }
                                    if (mat.AOTex != null)
                                    {
                                        newpart.AOTex = mat.AOTex.Texture;
                                        aoIndex = FindFBXUVSetByName(part, mat.AOTex.UVSetName);
                                    }

                                    // We don't support different UV sets for diff and bump currently
                                    if (mat.DiffuseTex != null && mat.BumpTex != null && bumpIndex != diffIndex)
                                        throw new Exception("Bump map and diffuse map must use same UV set");

                                    // Slot 0 carries the diffuse and bump set. Slot 1 is remapped
                                    // only when an AO texture is present; otherwise it keeps set
                                    // 1.
                                    uvIndices[0] = diffIndex;
                                    if (mat.AOTex != null)
                                        uvIndices[1] = aoIndex;

                                    newpart.RenderingFeatures = mat.RenderingFeatures;
                                    newpart.MaterialData = mat.MatData;

                                    // Only parts with a material get this check here.
                                    // ReadFromBinary applies it to every part with a stored name.
                                    if (newpart.Name.Contains("glow") || newpart.Name.Contains("Glow"))
                                        newpart.DisableDepthWrite = true;
                                }

                                if (newpart.DiffuseTex == null)
                                {
                                    // Use the material override if it exists, otherwise find the texture on this part
                                    if (part.TexIndex >= 0)
                                    {
                                        // TexIndex counts the textures connected to this model, in
                                        // connection order. It must be below texs.Count.
                                        newpart.DiffuseTex = texs[part.TexIndex].Texture;
                                    }
                                }
                                // Fill in hints to how this geo should be rendered
                                if (newpart.DiffuseTex != null)
                                    newpart.RenderingFeatures |= Shaders.RenderingFeatures.DiffuseTexture;
                                if (newpart.BumpTex != null)
                                    newpart.RenderingFeatures |= Shaders.RenderingFeatures.NormalMap;
                                if (newpart.AOTex != null)
                                    newpart.RenderingFeatures |= Shaders.RenderingFeatures.AOMap;

                                // Take copy of vertices and nab the correct texture coords if we don't use UV set 0 in that respect
                                VertexPCNAT2[] verts = part.Vertices;
                                int numVertices = part.NumVertices;
                                bool didCopyVerts = false;

                                // The vertex array is copied only when a channel is remapped.
                                // Otherwise part.Vertices is used directly, spare capacity
                                // included, and only numVertices entries count.
                                for (int k = 0; k < 2; k++)
                                {
                                    if (uvIndices[k] != k)
                                    {
                                        didCopyVerts = true;
                                        break;
                                    }
                                }

                                if (didCopyVerts)
                                {
                                    verts = new VertexPCNAT2[numVertices];
                                    for (int k = 0; k < numVertices; k++)
                                    {
                                        verts[k] = part.Vertices[k];
                                        // Both channels are read from the original vertex, so a
                                        // swap works. Example: diffuse on UV set 1 and AO on set 0
                                        // gives uvIndices {1, 0}.
                                        verts[k].TexCoords0 = GetUVsByIndex(ref part.Vertices[k], uvIndices[0]);
                                        verts[k].TexCoords1 = GetUVsByIndex(ref part.Vertices[k], uvIndices[1]);
                                    }
                                }

                                // Just for the heck of it, calculate the tangent vector - it should be there in the file!
                                CalculateTangentVectors(ref verts, numVertices);

                                // The callback edits the same array that the primitive and
                                // VertCopy receive. Its changes are therefore rendered and later
                                // written by WriteBinary. Only the first numVertices entries are
                                // valid.
                                if (lighting_function != null)
                                    lighting_function(ref verts, numVertices);

                                newpart.ModelPrim = new HSPrimitive(VertexPCNAT2.Format, HSPrimitive.PrimitiveType.Triangles);
                                newpart.ModelPrim.SetData(ref verts, numVertices);
                                newpart.VertCount = numVertices;
                                newpart.VertCopy = verts;

                                // These bounds are in the part's transformed space and feed only
                                // the model bounds. The part's own bounds, below, use
                                // untransformed positions.
                                Vector3 thisMinBounds = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                                Vector3 thisMaxBounds = new Vector3(float.MinValue, float.MinValue, float.MinValue);
                                for (int j = 0; j < numVertices; j++)
                                {
                                    Utils.AddPointToBounds(ref newpart.minBounds, ref newpart.maxBounds, verts[j].Position);

                                    // And the model bounds too for the entire model too! We ignore transformation and world space here
                                    // We just want the max ranges
                                    Vector3 transformedVert = newpart.Matrix.TransformPoint(verts[j].Position);
                                    Utils.AddPointToBounds(ref thisMinBounds, ref thisMaxBounds, transformedVert);

                                }

                                Utils.UnionBounds(ref model.minBounds, ref model.maxBounds, thisMinBounds, thisMaxBounds);

                                model.Parts.Add(newpart);
                            }
                        }
                    }

                    // If we have more than one part then draw the parts from farthest to nearest for proper transparency handling
                    if (model.Parts.Count > 1)
                        model.Parts.Sort((x, y) => (x.maxBounds.Z + x.minBounds.Z).CompareTo(y.maxBounds.Z + y.minBounds.Z));

                }
            }

            Console.Write("   ...Done!\n");

            return model;
        }

        // Locate a UV set index from its name
        static int FindFBXUVSetByName(FBXGeometryPart part, String name)
        {
            name = name.ToLower();

            // See if it's already in the list
            for (int i = 0; i < part.NumUVSets; i++)
            {
                if (part.UVSetNames[i].ToLower() == name)
                {
                    return i;
                }
            }

            throw new Exception("Could not find UV set " + name);
        }

        // Return UV coords from one of the two UV channels by index
        static Vector2 GetUVsByIndex(ref VertexPCNAT2 vertex, int uv_set)
        {
            // VertexPCNAT2 holds only channels 0 and 1; other values throw.
            switch (uv_set)
            {
                case 0:
                    return vertex.TexCoords0;
                case 1:
                    return vertex.TexCoords1;
            }

            throw new Exception("Unknown UV set");
        }

        static void CalculateTangentVectors(ref VertexPCNAT2[] verts, int num_verts)
        {
            // Build a spatial hash to locate near neighbours and assume they're related
            // This isn't sufficient for determining hard edges.
            // http://gamedev.stackexchange.com/questions/28178/calculating-binormals-and-normals
            // "You should be able to calculate the bitangent by taking the cross product of the normal and tangent for individual vertices"
            // Therefore it needs renormalising and also needs sorting out by around 180 degrees depending on direction in UV's relative to points along the surface

            // We don't use the bitangent, as we can compute that in the pixel shader so there's no point storing/interpolating it between vertices

            if (verts.Length < 1)
                return;

            Dictionary<uint, List<int>> spatial = new Dictionary<uint, List<int>>();

            // First find the maximum bounds
            Vector3 minBounds = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            // -float.MaxValue equals float.MinValue. The bounds start inverted so the first vertex
            // sets both.
            Vector3 maxBounds = new Vector3(-float.MaxValue, -float.MaxValue, -float.MaxValue);
            for (int j = 0; j < num_verts; j++)
            {
                minBounds.X = Math.Min(minBounds.X, verts[j].Position.X);
                minBounds.Y = Math.Min(minBounds.Y, verts[j].Position.Y);
                minBounds.Z = Math.Min(minBounds.Z, verts[j].Position.Z);

                maxBounds.X = Math.Max(maxBounds.X, verts[j].Position.X);
                maxBounds.Y = Math.Max(maxBounds.Y, verts[j].Position.Y);
                maxBounds.Z = Math.Max(maxBounds.Z, verts[j].Position.Z);
            }

            // Use the bounds to apply a scale to the hash into a 8.8.8 block
            Vector3 cell_offset = minBounds;
            var cell_sizes = maxBounds - minBounds;
            // The 0.0001 floor keeps a flat axis, where all vertices share one coordinate, from
            // dividing by zero. Every vertex then lands in cell 0 on that axis.
            cell_sizes.X = 255.0f / Math.Max(cell_sizes.X, 0.0001f);
            cell_sizes.Y = 255.0f / Math.Max(cell_sizes.Y, 0.0001f);
            cell_sizes.Z = 255.0f / Math.Max(cell_sizes.Z, 0.0001f);

            // Lookup vertices in the spatial hash by its 8.8.8 coord
            for (int j = 0; j < num_verts; j++)
            {
                Vector3 cell = (verts[j].Position - cell_offset) * cell_sizes;
                // Each axis is quantised into 0..255 across the bounds and packed as x | y << 8 |
                // z << 16. Example: X bounds 0..10 and x = 5 give 5 * 25.5 = 127.5, which
                // truncates to cell 127. The maximum coordinate maps to 255.
                uint key = (uint)cell.X | ((uint)cell.Y << 8) | ((uint)cell.Z << 16);
                List<int> values;
                if (!spatial.TryGetValue(key, out values))
                {
                    values = new List<int>();
                    spatial.Add(key, values);
                }
                values.Add(j);
            }

            // Iterate over all our vertices and find other near vertices with the same position and UV
            // Use the fact that they're likely next to each other to find other triangles with the same normal/position
            for (int j = 0; j < num_verts; j++)
            {
                Vector3 cell = (verts[j].Position - cell_offset) * cell_sizes;
                uint key = (uint)cell.X | ((uint)cell.Y << 8) | ((uint)cell.Z << 16);
                var neighbours = spatial[key];

                Vector3 tangent = Vector3.Zero;
                Vector3 bitangent = Vector3.Zero;

                // Only vertices in the same cell are compared, and a vertex always matches itself.
                // Positions within the tolerance but on opposite sides of a cell boundary are not
                // paired.
                foreach (int neigh in neighbours)
                {
                    var vc = verts[neigh].Position - verts[j].Position;
                    // A squared tolerance of 0.000001 means both position and UV0 must lie within
                    // 0.001 of each other.
                    if (vc.LengthSquared() <= 0.000001f && (verts[neigh].TexCoords0 - verts[j].TexCoords0).LengthSquared() <= 0.000001f)
                    {
                        // Shared vertex with the same UV
                        // Sample the local area and get triangle data for the triangle it belongs to

                        // Best guess at the triangle start index - triangle start is usually adjacent with a triangulated poly
                        int tri_index = (neigh / 3) * 3;
                        var a = verts[tri_index + 0];
                        var b = verts[tri_index + 1];
                        var c = verts[tri_index + 2];

                        var pos = a.Position;
                        var pos1 = b.Position;
                        var pos2 = c.Position;

                        var uv = a.TexCoords0;
                        var uv1 = b.TexCoords0;
                        var uv2 = c.TexCoords0;

                        var q = pos1 - pos;
                        var q1 = pos2 - pos;
                        var s = uv1 - uv;
                        var s1 = uv2 - uv;

                        var det = s.X * s1.Y - s.Y * s1.X;
                        // A near-zero determinant means the triangle's UVs are close to collinear.
                        // Such a triangle is skipped and contributes no tangent.
                        if (Math.Abs(det) < 0.001f)
                        {
                            // Believe this is when the texture is tiny relative to vertex distances
                            continue;
                        }
                        det = 1.0f / det;

                        // Solves the UV edge matrix: T = (s1.Y * q - s.Y * q1) / det and B = (s.X
                        // * q1 - s1.X * q) / det. Both are summed unnormalised over all matching
                        // triangles.
                        var tangent_new = new Vector3((s1.Y * q.X - s.Y * q1.X) * det, (s1.Y * q.Y - s.Y * q1.Y) * det, (s1.Y * q.Z - s.Y * q1.Z) * det);
                        var bitangent_new = new Vector3((s.X * q1.X - s1.X * q.X) * det, (s.X * q1.Y - s1.X * q.Y) * det, (s.X * q1.Z - s1.X * q.Z) * det);

                        tangent += tangent_new;
                        bitangent += bitangent_new;
                    }
                }

                if (tangent.LengthSquared() > 0.000001f && bitangent.LengthSquared() > 0.000001f)
                {
                    Vector3 normal = verts[j].Normal;

                    // Gram-Schmidt orthogonalize
                    var tangent_final = (tangent - normal * Vector3.Dot(normal, tangent));
                    tangent_final = tangent_final.Normalize();

                    // Calculate handedness
                    var handedness = Vector3.Dot(Vector3.Cross(normal, tangent), bitangent) < 0.0f ? 1.0f : -1.0f;

                    verts[j].Tangent = tangent_final.Xyz0;		// Four components needed due to handedness
                    verts[j].Tangent.W = handedness;
                }
                else
                {
                    // Vertices with no usable triangle get a +X tangent with W = 0.
                    verts[j].Tangent = Vector4.UnitX;
                }
            }
        }


        // Homemade simple .obj file load function. Just for handling real dumb cube models :)
        public static Model LoadFromOBJ(String filename)
        {
            filename = FileUtils.ChangeExtension(filename, "obj");
            Model model;
            if (AssetSet.CurrentAssetSet != null)
            {
                model = AssetSet.CurrentAssetSet.GetNamedAsset<Model>(filename);
                if (model != null)
                    return model;
            }

            model = new Model(filename);

            String currentdir = FileUtils.GetDirectoryName(filename);

            // Vertex and UVs values are duped for each poly of a face in an .obj - thus we store it as such regardless of material
            List<VertexPCNT> w_verts = new List<VertexPCNT>();
            List<Vector3> w_positions = new List<Vector3>();
            List<Vector2> w_uvs = new List<Vector2>();

            // Assemble the verts, normals and uvs into a material based collation which will be the final output
            Dictionary<String, HSTexture> materials = new Dictionary<String, HSTexture>();
            Dictionary<String, ModelPart> parts = new Dictionary<String, ModelPart>();
            ModelPart currentpart = null;
            String[] lines = File.ReadAllLines(filename);

            foreach (String line in lines)
            {
                String[] list;
                int[] indexes;
                if (line.Length < 1)
                    continue;

                if (line[0] == '#')
                    continue;

                list = line.Split(new char[] { ' ', '\t'}, StringSplitOptions.RemoveEmptyEntries);

                if (list[0] == "v")         // Vertex position
                {
                    // InvariantCulture keeps '.' as the decimal separator whatever the system
                    // locale.
                    w_positions.Add(new Vector3(float.Parse(list[1], CultureInfo.InvariantCulture), float.Parse(list[2], CultureInfo.InvariantCulture), float.Parse(list[3], CultureInfo.InvariantCulture)));
                }
                else if (list[0] == "vt")    // Vertex UV's
                {
                    w_uvs.Add(new Vector2(float.Parse(list[1], CultureInfo.InvariantCulture), 1.0f - float.Parse(list[2], CultureInfo.InvariantCulture)));	// Use 1.0f - V since we use DXT textures it needs flipping
                }
                else if (list[0] == "f")     // Face
                {
                    // f v/vt/vn (one for each edge, v/vt/vn and closing v/vt/vn)
                    indexes = DecomposeOBJIndexString(list[1]);

                    uint col = Colours.White;
                    VertexPCNT thisv = new VertexPCNT();
                    thisv.Position = w_positions[indexes[0]];
                    thisv.Colour = col;
                    thisv.TexCoords0 = w_uvs[indexes[1]];

                    // Every face corner becomes its own w_verts entry, and only the first corner
                    // is shared by the face's fan triangles. Example: a quad adds 5 entries and 6
                    // indices.
                    int index_t0 = w_verts.Count;
                    w_verts.Add(thisv);	

                    // Each triangle is list[1], list[i - 1], list[i].
                    for (int i = 3; i < list.Length; i++)
                    {
                        // Each new edge after the first for the purpose of triangulating
                        currentpart.Indices.Add(index_t0);

                        for (int j = 0; j < 2; j++)	// Two more, not v0
                        {
                            indexes = DecomposeOBJIndexString(list[i - 1 + j]);
                            thisv = new VertexPCNT();
                            thisv.Position = w_positions[indexes[0]];
                            thisv.Colour = col;
                            thisv.TexCoords0 = w_uvs[indexes[1]];

                            int latestv = w_verts.Count;
                            w_verts.Add(thisv);
                            currentpart.Indices.Add(latestv);
                        }
                    }
                }
                else if (list[0] == "mtllib")  // Material list link
                {
                    // Resolved relative to the .obj's directory.
                    String mtlFilename = currentdir + "/" + list[1];
                    String[] mtlList = File.ReadAllLines(mtlFilename);
                    String currentmtl = null;

                    foreach (String mline in mtlList)
                    {
                        String[] mlist;
                        if (mline.Length < 1)
                            continue;

                        if (mline[0] == '#')
                            continue;

                        mlist = mline.Split(new char[] { ' ', '\t'}, StringSplitOptions.RemoveEmptyEntries);

                        if (mlist[0] == "newmtl")
                        {
                            currentmtl = mlist[1];
                        }
                        else if (mlist[0] == "map_Kd")
                        {
                            String tex = currentdir + "/" + mlist[1];
                            // Dictionary.Add throws when one material name has two map_Kd lines.
                            materials.Add(currentmtl, HSTexture.LoadFromPNG(tex, PixelFormat.None /*We don't use 16-bit colour so it's not worth it*/));
                        }
                    }
                }
                else if (list[0] == "usemtl")  // Used material on one or more faces
                {
                    String matname = list[1];

                    if (parts.ContainsKey(matname))
                    {
                        currentpart = parts[matname];
                    }
                    else
                    {
                        currentpart = new ModelPart();
                        // The material needs a map_Kd texture from an mtllib read earlier in the
                        // file; otherwise the lookup throws.
                        currentpart.DiffuseTex = materials[list[1]];
                        currentpart.Indices = new List<int>();
                        currentpart.RenderingFeatures = Shaders.RenderingFeatures.DiffuseTexture | Shaders.RenderingFeatures.Lighting;
                        parts.Add(matname, currentpart);
                        model.Parts.Add(currentpart);
                    }
                }
            }

            // Assemble normals and also count up bounds for each part
            Vector3[] normals = new Vector3[w_verts.Count];
            int[] count = new int[w_verts.Count];

            foreach (ModelPart part in model.Parts)
            {
                // Trailing indices that do not form a full triangle are ignored.
                for (int i = 0; i < part.Indices.Count - 2; i += 3)
                {
                    int index_a = part.Indices[i + 0];
                    int index_b = part.Indices[i + 1];
                    int index_c = part.Indices[i + 2];

                    Vector3 pa = w_verts[index_a].Position;
                    Vector3 pb = w_verts[index_b].Position;
                    Vector3 pc = w_verts[index_c].Position;

                    // Corners are never shared between faces, so only triangles of the same face
                    // add to a vertex, and shading comes out faceted. The winding of (b - a) x (c
                    // - a) sets which way the normal faces.
                    Vector3 normal = (pb - pa).Cross(pc - pa);
                    normal = normal.Normalize();

                    normals[index_a] += normal;
                    count[index_a]++;
                    normals[index_b] += normal;
                    count[index_b]++;
                    normals[index_c] += normal;
                    count[index_c]++;
                }
            }

            // Average out the final normals of the poly
            for (int i = 0; i < w_verts.Count; i++)
            {
                if (count[i] > 0)
                    normals[i] *= (1.0f / count[i]);
                else
                    normals[i] = new Vector3(0, 1, 0);
            }


            // Copy over the final indexed vertex information and create the model. Also hook in the normals
            foreach (ModelPart part in model.Parts)
            {
                VertexPCNT[] verts = new VertexPCNT[part.Indices.Count];

                for (int j = 0; j < part.Indices.Count; j++)
                {
                    verts[j] = w_verts[part.Indices[j]];
                    verts[j].Normal = normals[part.Indices[j]];

                    Utils.AddPointToBounds(ref part.minBounds, ref part.maxBounds, verts[j].Position);
                }

                // OBJ parts use the VertexPCNT format, without tangents or a second UV set, and
                // leave VertCount and VertCopy unset.
                part.RenderingFeatures |= Shaders.RenderingFeatures.Lighting;
                part.ModelPrim = new HSPrimitive(VertexPCNT.Format, HSPrimitive.PrimitiveType.Triangles);
                part.ModelPrim.SetData(ref verts, verts.Length);
                // Indices are only needed while loading.
                part.Indices = null;

                Utils.UnionBounds(ref model.minBounds, ref model.maxBounds, part.minBounds, part.maxBounds);
            }

            return model;
        }

        // Quick function to split an obj vertex string
        static int[] DecomposeOBJIndexString(string input)
        {
            string[] split = input.Split(new char[] { '/' });
            var indexes = new int[split.Length];
            for (int i = 0; i < split.Length; i++)
            {
                // Converts 1-based indices to 0-based. An empty field, as in v//vn, fails
                // int.Parse.
                indexes[i] = int.Parse(split[i]) - 1;
            }
            return indexes;
        }
    }
}
