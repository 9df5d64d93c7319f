using System.Text;
using StbImageSharp;
using Xunit;

namespace PsmPc.Tests;

public class DecodeTests
{
    internal static byte[] Wav(int format, int bits, byte[] data, bool withData = true)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(0); w.Write(Encoding.ASCII.GetBytes("WAVE"));
        w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write((short)format); w.Write((short)1);
        w.Write(22050); w.Write(22050 * bits / 8); w.Write((short)(bits / 8)); w.Write((short)bits);
        // An odd-sized chunk the reader must step over, padding included.
        w.Write(Encoding.ASCII.GetBytes("LIST")); w.Write(3); w.Write(new byte[4]);
        if (withData) { w.Write(Encoding.ASCII.GetBytes("data")); w.Write(data.Length); w.Write(data); }
        return ms.ToArray();
    }

    [Fact]
    public void WavSamplesOfEveryDepthBecome16Bit()
    {
        Assert.Equal(new short[] { -32768, 0, 32512 }, Audio.DecodeWav(Wav(1, 8, [0, 128, 255])).Samples);
        Assert.Equal(new short[] { -2, 300 }, Audio.DecodeWav(Wav(1, 16, [0xFE, 0xFF, 0x2C, 0x01])).Samples);
        Assert.Equal(new short[] { 0x1234 }, Audio.DecodeWav(Wav(1, 24, [0x99, 0x34, 0x12])).Samples);
        Assert.Equal(new short[] { -3 }, Audio.DecodeWav(Wav(1, 32, BitConverter.GetBytes(-3 << 16))).Samples);
        var floats = new[] { 0.5f, 1.5f, -2f }.SelectMany(BitConverter.GetBytes).ToArray();
        var clip = Audio.DecodeWav(Wav(3, 32, floats));
        Assert.Equal(new short[] { 16383, 32767, -32768 }, clip.Samples);
        Assert.Equal((1, 22050), (clip.Channels, clip.Rate));
    }

    [Fact]
    public void WavErrorsNameTheirFault()
    {
        Assert.Contains("not a WAV", Assert.Throws<InvalidDataException>(() => Audio.DecodeWav(Encoding.ASCII.GetBytes("OggS........"))).Message);
        Assert.Contains("no data", Assert.Throws<InvalidDataException>(() => Audio.DecodeWav(Wav(1, 16, [], withData: false))).Message);
        Assert.Throws<NotSupportedException>(() => Audio.DecodeWav(Wav(2, 4, [1, 2])));
        Assert.Throws<NotSupportedException>(() => Audio.DecodeWav(Wav(1, 12, [1, 2])));
    }

    [Fact]
    public void CgxGivesBothStagesAndTheParameterTable()
    {
        var d = CgxFile.Build("void main(){}", "precision mediump float;\nvoid main(){}",
            [("Color", null, 259), ("Tex", "TEXUNIT2", 32769)], [("a_Position", 258)]);
        var c = Cgx.Parse(d);
        Assert.Equal("void main(){}", c.VertexGlsl);
        Assert.StartsWith("precision", c.FragmentGlsl);
        Assert.Equal(["Color", "Tex"], c.Uniforms.Select(u => u.Name));
        Assert.Equal("TEXUNIT2", c.Uniforms[1].Semantic);
        Assert.Equal(32769u, c.Uniforms[1].Type);
        Assert.Equal("a_Position", Assert.Single(c.Attributes).Name);
        string desktop = Cgx.ToDesktop(c.FragmentGlsl);
        Assert.StartsWith("#version 120\n", desktop);
        Assert.DoesNotContain("precision", desktop);

        d[0] = (byte)'Y';
        Assert.Throws<FormatException>(() => Cgx.Parse(d));
    }

    [Fact]
    public void PngReadsBackFlippedAndOpaque()
    {
        // Two rows of two pixels: red, green over blue, white, all half transparent.
        byte[] px = [255, 0, 0, 128, 0, 255, 0, 128, 0, 0, 255, 128, 255, 255, 255, 0];
        var img = ImageResult.FromMemory(Png.Encode(px, 2, 2, flipY: true), ColorComponents.RedGreenBlueAlpha);
        Assert.Equal((2, 2), (img.Width, img.Height));
        Assert.Equal(new byte[] { 0, 0, 255, 255, 255, 255, 255, 255, 255, 0, 0, 255, 0, 255, 0, 255 }, img.Data);
    }
}
