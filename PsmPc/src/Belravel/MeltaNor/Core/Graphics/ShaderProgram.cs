using PsmPc;

namespace Belravel.MeltaNor.Core.Graphics
{
    /// <summary>A GL program made from .cgx files, with its uniform and attribute tables.</summary>
    public class ShaderProgram : IDisposable
    {
        internal int Handle;
        ShaderObj Obj => Gfx.Shaders.Get(Handle)!;

        /// <summary>One .cgx holding both stages.</summary>
        public ShaderProgram(string file) => Handle = Gfx.CreateShader(Platform.ReadFile(file), null!);
        public ShaderProgram(string vertexFile, string fragmentFile) =>
            Handle = Gfx.CreateShader(Platform.ReadFile(vertexFile), Platform.ReadFile(fragmentFile));

        public int FindUniform(string name) => Obj.Uniforms.FindIndex(u => u?.Name == name);
        public int FindAttribute(string name) => Obj.Attributes.FindIndex(a => a?.Name == name);

        /// <summary>count elements from element to on, value.Length / count floats each.</summary>
        public void SetUniformValue(int index, float[] value, int to = 0, int count = 1) =>
            Gfx.SetUniform(Handle, index, to, value, value.Length / count, count);
        public void SetUniformValue(int index, int value) => Gfx.SetUniformInt(Handle, index, 0, [value], 1);

        /// <summary>A name the program lacks gets an entry that takes no values.</summary>
        public void SetUniformBinding(int index, string name) =>
            Gfx.Rebind(Obj.Uniforms, index, name, u => u.Name, n => new ShaderObj.Uniform { Name = n });
        /// <summary>The index is the vertex stream the attribute reads.</summary>
        public void SetAttributeBinding(int index, string name) =>
            Gfx.Rebind(Obj.Attributes, index, name, a => a.Name, n => new ShaderObj.Attribute { Name = n, Location = Gfx.gl.GetAttribLocation(Obj.Program, n) });

        /// <summary>The value an attribute reads while no vertex stream feeds it.</summary>
        public void SetAttributeValue(int index, params float[] value) => Obj.ConstAttribs[index] = value;

        public void Dispose()
        {
            var sh = Gfx.Shaders.Release(Handle);
            if (sh != null) GLTrash.Run(() => Gfx.gl.DeleteProgram(sh.Program));
            Handle = 0;
        }
    }
}
