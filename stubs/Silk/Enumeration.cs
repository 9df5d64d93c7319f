// Stand-in for Silk.NET.OpenAL.Extensions.Enumeration, which no registry serves here: the ALC enumeration
// extension over the OpenAL library itself, made by the served ALContext.TryGetExtension, whose library
// gives the entry points.
using System.Runtime.InteropServices;
using Silk.NET.Core.Attributes;
using Silk.NET.Core.Contexts;
using Silk.NET.Core.Native;
using Silk.NET.OpenAL;

namespace Silk.NET.OpenAL.Extensions.Enumeration;

public enum GetEnumerationContextStringList { DeviceSpecifiers = 0x1005 }

[Extension("ALC_ENUMERATION_EXT")]
public sealed unsafe class Enumeration(INativeContext ctx) : NativeExtension<ALContext>(ctx)
{
    /// <summary>Entry points come from the served ALContext's own library.</summary>
    sealed class VTable(INativeContext ctx) : IVTable
    {
        public IntPtr Load(int slot, string name) => ctx.GetProcAddress(name, slot);
        public IntPtr Load(string name) => ctx.GetProcAddress(name);
        public IVTable Clone() => this;
        public void Purge() { }
        public void Dispose() { }
    }
    protected override IVTable CreateVTable() => new VTable(_ctx);

    /// <summary>OpenAL's list: strings each ended by a NUL, the list by a second NUL.</summary>
    public IEnumerable<string> GetStringList(GetEnumerationContextStringList param)
    {
        var res = new List<string>();
        var alcGetString = (delegate* unmanaged[Cdecl]<IntPtr, int, byte*>)Load("alcGetString");
        for (byte* p = alcGetString(IntPtr.Zero, (int)param); p != null && *p != 0;)
        {
            string s = Marshal.PtrToStringUTF8((IntPtr)p)!;
            res.Add(s);
            p += System.Text.Encoding.UTF8.GetByteCount(s) + 1;
        }
        return res;
    }
}
