/*
 * Turns a PSM shader container into GLSL text for each stage plus uniform and attribute
 * descriptors. ToDesktop separately rewrites GLES source for desktop GL. Parse checks the XGC.
 * magic and an 80-byte minimum, then reads the vertex and fragment stage entries at header offsets
 * 24 to 36. It takes each stage's text from the first LSLG-tagged record in that stage's
 * directory, and the parameter table from the vertex entry, or from the fragment entry when there
 * is no vertex stage.
 */
using System.Text;

namespace PsmPc;

/// <summary>Parses a PSM .cgx shader container: the GLSL text embedded for each stage plus the uniform and
/// attribute descriptors from the program header.</summary>
internal sealed class Cgx
{
    /// <summary>GLES dialect to desktop GLSL 1.20, with the lowp/mediump/highp qualifiers defined as nothing and
    /// precision and #version lines dropped.</summary>
    public static string ToDesktop(string glsl)
    {
        StringBuilder sb = new();
        // This preamble replaces any dropped #version line, and the empty defines let precision
        // words still on declarations compile.
        sb.Append("#version 120\n#define lowp\n#define mediump\n#define highp\n");
        foreach (string l in glsl.Replace("\r\n", "\n").Split('\n'))
        {
            string t = l.TrimStart();
            // Lines are tested trimmed but written untrimmed, so indentation survives.
            if (t.StartsWith("precision ") || t.StartsWith("#version")) continue;
            sb.Append(l).Append('\n');
        }
        return sb.ToString();
    }

    public sealed class Param
    {
        public string? Name;
        public string? Semantic;
        public uint Type;
        public int ArraySize;
        public int ProgramMask;
    }

    public string? VertexGlsl;
    public string? FragmentGlsl;
    public readonly List<Param> Uniforms = [];
    public readonly List<Param> Attributes = [];

    public static Cgx Parse(byte[] d)
    {
        if (d == null || d.Length < 80 || Encoding.ASCII.GetString(d, 0, 4) != "XGC.")
            throw new FormatException("not a PSM .cgx shader");
        uint U(int p) => BitConverter.ToUInt32(d, p);
        string? Str(uint o)
        {
            // Offset 0 or past the end yields null; an unterminated string runs to the end of the
            // data.
            if (o == 0 || o >= d.Length) return null;
            int e = (int)o; while (e < d.Length && d[e] != 0) e++;
            return Encoding.ASCII.GetString(d, (int)o, e - (int)o);
        }
        string? Glsl(int entry)
        {
            // Directory records are 16 bytes: a four-byte tag, the data offset at +4 and the byte
            // size at +8.
            int dir = (int)U(entry + 4), n = (int)U(entry + 8);
            for (int i = 0; i < n; i++)
            {
                int e = dir + i * 16;
                if (Encoding.ASCII.GetString(d, e, 4) != "LSLG") continue;
                int off = (int)U(e + 4), size = (int)U(e + 8);
                string s = Encoding.ASCII.GetString(d, off, Math.Min(size, d.Length - off));
                int z = s.IndexOf('\0');
                return z < 0 ? s : s[..z];
            }
            return null;
        }
        var cgx = new Cgx();
        int off1 = (int)U(24), len1 = (int)U(28), off2 = (int)U(32), len2 = (int)U(36);
        int header = -1;
        if (len1 > 0 && off1 > 0) { cgx.VertexGlsl = Glsl(off1); header = off1; }
        if (len2 > 0 && off2 > 0) { cgx.FragmentGlsl = Glsl(off2); if (header < 0) header = off2; }
        if (header >= 0)
        {
            // Records are 24 bytes: the first nu are uniforms and the next na attributes, so with
            // nu=3 and na=2, records 0 to 2 are uniforms and 3 to 4 attributes.
            int p = (int)U(header + 12), nu = (int)U(header + 16), na = (int)U(header + 20);
            for (int i = 0; i < nu + na; i++)
            {
                int e = p + i * 24;
                var param = new Param { Name = Str(U(e)), Semantic = Str(U(e + 4)), Type = U(e + 12), ArraySize = (int)U(e + 16), ProgramMask = (int)U(e + 20) };
                // A nameless record is skipped, but the index still picks the list, so later
                // records land correctly.
                if (param.Name == null) continue;
                (i < nu ? cgx.Uniforms : cgx.Attributes).Add(param);
            }
        }
        return cgx;
    }
}
