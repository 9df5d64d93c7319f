/*
 * Vertex data and 16-bit indices live as a CPU copy in a VertexBufferObj held in
 * Gfx.VertexBuffers. The setters only write that copy and raise VDirty or IDirty. Dispose releases
 * the handle and queues deletion of any GL buffers it held.
 */
using System.Runtime.InteropServices;
using PsmPc;

namespace Belravel.MeltaNor.Core.Graphics
{
    /// <summary>Interleaved vertices, one stream a format, and 16-bit indices.</summary>
    public class VertexBuffer : IDisposable
    {
        internal int Handle;
        VertexBufferObj Obj => Gfx.VertexBuffers.Get(Handle)!;

        public VertexBuffer(int vertexCount, int indexCount, params VertexFormat[] formats) : this(vertexCount, indexCount, 0, formats) { }

        /// <summary>instDivisor n advances the vertices once every n instances.</summary>
        public VertexBuffer(int vertexCount, int indexCount, int instDivisor, params VertexFormat[] formats)
        {
            var vb = new VertexBufferObj
            {
                VertexCount = vertexCount, IndexCount = indexCount, InstDivisor = instDivisor,
                Formats = formats, Offsets = new int[formats.Length], Indices = new ushort[indexCount],
            };
            // Each stream's offset is the total size of the streams before it, and the stride ends
            // as the sum of all the streams' sizes.
            for (int i = 0; i < formats.Length; i++) { vb.Offsets[i] = vb.Stride; vb.Stride += Gfx.FormatSize(formats[i]); }
            vb.Data = new byte[vb.Stride * vertexCount];
            Handle = Gfx.VertexBuffers.Add(vb);
        }

        public int VertexCount => Obj.VertexCount;
        public int IndexCount => Obj.IndexCount;

        /// <summary>Any array of plain values (float[], a struct array), each vertex's bytes in a row.</summary>
        public void SetVertices(int stream, Array vertices)
        {
            var vb = Obj;
            int size = Gfx.FormatSize(vb.Formats[stream]);
            // The array is copied out raw while pinned, so its elements must be plain values. The
            // finally block frees the pin even if the copy throws.
            var bytes = new byte[vertices.Length * Marshal.SizeOf(vertices.GetType().GetElementType()!)];
            var pin = GCHandle.Alloc(vertices, GCHandleType.Pinned);
            try { Marshal.Copy(pin.AddrOfPinnedObject(), bytes, 0, bytes.Length); }
            finally { pin.Free(); }
            // One format-sized chunk goes into this stream's slot within each vertex's stride.
            // Copying stops at VertexCount or when the source bytes run out, so a short array
            // leaves the later vertices unchanged.
            for (int v = 0; v < vb.VertexCount && (v + 1) * size <= bytes.Length; v++)
                Array.Copy(bytes, v * size, vb.Data, v * vb.Stride + vb.Offsets[stream], size);
            vb.VDirty = true;
        }

        public void SetIndices(ushort[] indices)
        {
            var vb = Obj;
            // Indices past IndexCount are dropped, and a short array leaves the remaining indices
            // as they were.
            Array.Copy(indices, vb.Indices, Math.Min(indices.Length, vb.IndexCount));
            vb.IDirty = true;
        }

        public void Dispose()
        {
            var vb = Gfx.VertexBuffers.Release(Handle);
            if (vb != null)
            {
                // The GL names are copied out for the deferred delete, and a zero name is skipped.
                uint vbo = vb.Vbo, ibo = vb.Ibo;
                GLTrash.Run(() => { if (vbo != 0) Gfx.gl.DeleteBuffer(vbo); if (ibo != 0) Gfx.gl.DeleteBuffer(ibo); });
            }
            Handle = 0;
        }
    }
}
