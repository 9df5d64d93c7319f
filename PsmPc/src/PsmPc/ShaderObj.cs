/*
 * Mutable state for a linked shader program. Uniform entries hold both the PSM and GL type,
 * component count, location, array size, float or int values, texture unit and a dirty flag.
 * Attribute entries hold a location, and constant attribute values are keyed by int.
 */
using Silk.NET.OpenGL;
using PssGfx = Belravel.MeltaNor.Core.Graphics;

namespace PsmPc;

internal sealed class ShaderObj
{
    public sealed class Uniform
    {
        public string Name;
        public PssGfx.ShaderUniformType PsmType;
        public GLEnum GlType;
        public int Comps;
        public int Location = -1;
        public int Size = 1;
        public float[]? F;
        public int[]? I;
        public int TexUnit = -1;
        public bool Dirty;
    }
    public sealed class Attribute
    {
        public string Name;
        public PssGfx.ShaderAttributeType PsmType;
        public int Location = -1;
    }

    public uint Program;
    public readonly List<Uniform> Uniforms = [];
    public readonly List<Attribute> Attributes = [];
    public readonly Dictionary<int, float[]> ConstAttribs = [];
}
