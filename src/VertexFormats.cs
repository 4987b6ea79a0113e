/*
 * Declares two vertex layouts. Each pairs its fields with a static Format flag set listing the
 * same attributes; the second adds a second texture coordinate set.
 */
namespace PSSCommon
{
    using Sce.PlayStation.Core;

    public struct VertexPCNAT
    {
        public Vector3 Position;
        public uint Colour;
        public Vector3 Normal;
        public Vector4 Tangent;
        public Vector2 TexCoords0;
        public static HSVertexFormat Format = (HSVertexFormat.Position_Float | HSVertexFormat.Colour_U32 | HSVertexFormat.TexCoords0_Float | HSVertexFormat.Normal_Float | HSVertexFormat.Tangents_Float);
    }

    public struct VertexPCNAT2
    {
        public Vector3 Position;
        public uint Colour;
        public Vector3 Normal;
        public Vector4 Tangent;
        public Vector2 TexCoords0;
        public Vector2 TexCoords1;
        /// <summary>
        /// Differs from VertexPCNAT only by TexCoords1_Float, matching the extra TexCoords1 field.
        /// </summary>
        public static HSVertexFormat Format = (HSVertexFormat.Position_Float | HSVertexFormat.Colour_U32 | HSVertexFormat.TexCoords0_Float | HSVertexFormat.TexCoords1_Float | HSVertexFormat.Normal_Float | HSVertexFormat.Tangents_Float);
    }
}
