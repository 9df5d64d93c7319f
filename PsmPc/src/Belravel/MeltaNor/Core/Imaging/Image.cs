using PsmPc;

namespace Belravel.MeltaNor.Core.Imaging
{
    /// <summary>An image in memory: one from a file keeps its bytes and decodes on first need.</summary>
    public class Image : IDisposable
    {
        internal int Handle;
        internal ImageObj Obj => PsmPc.Imaging.Images.Get(Handle)!;

        /// <summary>Its size is read from the file's header; the pixels wait for Decode.</summary>
        public Image(string file) => Handle = PsmPc.Imaging.NewFromFile(Platform.ReadFile(file));
        public Image(ImageMode mode, int width, int height) : this(new ImageObj { W = width, H = height, Mode = mode, Pixels = new byte[width * height * (mode == ImageMode.A ? 1 : 4)] }) { }
        Image(ImageObj obj) => Handle = PsmPc.Imaging.Images.Add(obj);

        public int Width => Obj.W;
        public int Height => Obj.H;

        public void Decode() => Obj.EnsureDecoded();

        /// <summary>A decoded image is resampled now; an undecoded one is resampled when it decodes.</summary>
        public Image Resize(int width, int height)
        {
            var o = Obj;
            return new Image(o.Pixels != null ? o.Resized(width, height)
                : new ImageObj { FileData = o.FileData, W = width, H = height, DecodeW = width, DecodeH = height });
        }

        /// <summary>(x, y) is the text's top left.</summary>
        public void DrawText(string text, int r, int g, int b, int a, Font font, int x, int y)
        {
            Obj.EnsureDecoded();
            Overlay.Draw(Obj, font.Obj, text, x, y, r, g, b, a);
        }

        /// <summary>The pixels, Rgba or one alpha byte each, rows top down.</summary>
        public byte[] ToBuffer()
        {
            Obj.EnsureDecoded();
            return Obj.Pixels!;
        }

        public void Dispose()
        {
            PsmPc.Imaging.Images.Release(Handle);
            Handle = 0;
        }
    }

    public class Font : IDisposable
    {
        internal int Handle;
        internal FontObj Obj => PsmPc.Imaging.Fonts.Get(Handle)!;

        public Font(string file, int size, FontStyle style) =>
            Handle = PsmPc.Imaging.Fonts.Add(FontObj.Load(Platform.MapPath(file)!, Path.GetFileNameWithoutExtension(file), size, style));
        public Font(FontAlias alias, int size, FontStyle style) =>
            Handle = PsmPc.Imaging.Fonts.Add(FontObj.Load(FontObj.SystemFontPath(style), alias.ToString(), size, style));

        public int GetTextWidth(string text) => (int)Math.Ceiling(Obj.TextWidth(text));

        public void Dispose()
        {
            PsmPc.Imaging.Fonts.Release(Handle);
            Handle = 0;
        }
    }
}
