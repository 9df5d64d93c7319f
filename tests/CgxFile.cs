using System.Text;

namespace PsmPc.Tests;

/// <summary>Builds a .cgx container in the layout Cgx.Parse reads: both stages' GLSL and one parameter table,
/// uniforms first, then attributes.</summary>
static class CgxFile
{
    public static byte[] Build(string vs, string fs, (string Name, string Semantic, uint Type)[] uniforms, (string Name, uint Type)[] attributes)
    {
        var d = new List<byte>(new byte[80]);
        void Put(int at, uint v) { var b = BitConverter.GetBytes(v); for (int i = 0; i < 4; i++) d[at + i] = b[i]; }
        int Add(byte[] b) { int at = d.Count; d.AddRange(b); return at; }
        uint Str(string s) => s == null ? 0u : (uint)Add(Encoding.ASCII.GetBytes(s + "\0"));
        for (int i = 0; i < 4; i++) d[i] = (byte)"XGC."[i];
        int Stage(string src, int headerAt, int lengthAt)
        {
            int entry = Add(new byte[24]), dir = Add(new byte[16]);
            for (int i = 0; i < 4; i++) d[dir + i] = (byte)"LSLG"[i];
            Put(dir + 4, (uint)Add(Encoding.ASCII.GetBytes(src + "\0")));
            Put(dir + 8, (uint)src.Length + 1);
            Put(entry + 4, (uint)dir); Put(entry + 8, 1);
            Put(headerAt, (uint)entry); Put(lengthAt, 24);
            return entry;
        }
        int vp = Stage(vs, 24, 28);
        Stage(fs, 32, 36);
        var all = uniforms.Select(u => (u.Name, u.Semantic, u.Type)).Concat(attributes.Select(a => (a.Name, (string)null, a.Type))).ToArray();
        int table = Add(new byte[24 * all.Length]);
        Put(vp + 12, (uint)table); Put(vp + 16, (uint)uniforms.Length); Put(vp + 20, (uint)attributes.Length);
        for (int i = 0; i < all.Length; i++)
        {
            Put(table + i * 24, Str(all[i].Name));
            Put(table + i * 24 + 4, Str(all[i].Item2));
            Put(table + i * 24 + 12, all[i].Type);
            Put(table + i * 24 + 16, 1);
        }
        return d.ToArray();
    }
}
