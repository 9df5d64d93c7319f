// Stands in for a PSM app, which can't be had here: a small one that uses each job of the runtime once,
// in the plainest way, looping as a PSM app does: SystemEvents.CheckEvents, update, draw, SwapBuffers.
using Belravel.MeltaNor.Core.Audio;
using Belravel.MeltaNor.Core.Environment;
using Belravel.MeltaNor.Core.Graphics;
using Belravel.MeltaNor.Core.Imaging;
using Belravel.MeltaNor.Core.Input;
using Belravel.MeltaNor.HighLevel.UI;
using PsmPc;

namespace App;

public static class AppMain
{
    static GraphicsContext graphics;
    static ShaderProgram shader;
    static int rect, color;
    static VertexBuffer shaded, plain;
    static Texture2D picture, white, text, rendered;
    static SoundPlayer beep;
    static BgmPlayer music;
    static readonly List<(Widget Widget, Action Tap)> widgets = [];
    static CheckBox mute;
    static ImageBox imageBox;
    static float spriteX = 464, spriteY = 300;

    public static void Main(string[] args)
    {
        Initialize();
        while (true)
        {
            SystemEvents.CheckEvents();
            Update();
            Render();
        }
    }

    /// <summary>A unit quad in a vertex buffer: positions, which are also the texture coordinates, and colours.</summary>
    static VertexBuffer Quad(float[] colors)
    {
        var vb = new VertexBuffer(4, 0, VertexFormat.Float2, VertexFormat.Float4);
        vb.SetVertices(0, new float[] { 0, 0, 1, 0, 0, 1, 1, 1 });
        vb.SetVertices(1, colors);
        return vb;
    }

    static void Initialize()
    {
        graphics = new GraphicsContext();
        shader = new ShaderProgram("/Application/assets/app.cgx");
        rect = shader.FindUniform("Rect");
        color = shader.FindUniform("Color");
        // Vertex colours shade the picture from white at the top to grey at the bottom.
        shaded = Quad([1, 1, 1, 1, 1, 1, 1, 1, .5f, .5f, .5f, 1, .5f, .5f, .5f, 1]);
        plain = Quad([1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1]);
        picture = new Texture2D("/Application/assets/picture.png", false);
        white = new Texture2D(1, 1, false, PixelFormat.Rgba);
        white.SetPixels(0, [255, 255, 255, 255]);

        using (var font = new Font(FontAlias.System, 24, FontStyle.Regular))
        using (var image = new Image(ImageMode.Rgba, 256, 32))
        {
            image.DrawText("PsmPc stand-in app", 255, 255, 255, 255, font, 0, 0);
            text = new Texture2D(256, 32, false, PixelFormat.Rgba);
            text.SetPixels(0, image.ToBuffer());
        }

        // The picture rendered once, tinted, into a texture through a frame buffer.
        rendered = new Texture2D(128, 128, false, PixelFormat.Rgba, PixelBufferOption.Renderable);
        using (var depth = new DepthBuffer(128, 128, PixelFormat.Depth24Stencil8))
        using (var frame = new FrameBuffer())
        {
            frame.SetColorTarget(rendered, 0);
            frame.SetDepthTarget(depth);
            graphics.SetFrameBuffer(frame);
            graphics.SetViewport(0, 0, 128, 128);
            graphics.SetClearColor(0, 0, 0, 1);
            graphics.Clear();
            Draw(picture, 0, 0, Platform.ScreenWidth, Platform.ScreenHeight, 1, .5f, 1);
            graphics.SetFrameBuffer(null);
            graphics.SetViewport(0, 0, Platform.ScreenWidth, Platform.ScreenHeight);
        }

        var sound = new Sound("/Application/assets/beep.wav");
        beep = sound.CreatePlayer();
        var bgm = new Bgm("/Application/assets/music.mp3");
        music = bgm.CreatePlayer();
        music.Loop = true;
        music.Play();

        var scene = new Scene();
        Add(scene, new Button(), 40, 420, 120, 60, () => beep.Play());
        Add(scene, new Button(), 200, 420, 120, 60, () => { if (music.Status == BgmStatus.Paused) music.Resume(); else music.Pause(); });
        Add(scene, new Button(), 360, 420, 120, 60, () => { imageBox.Image = null; ImageAssetTracker.CullUnusedImages(); });
        mute = Add(scene, new CheckBox(), 520, 420, 60, 60, () =>
        {
            mute.Checked = !mute.Checked;
            var o = Platform.Options;
            LauncherAudio.Configure(o.Master, mute.Checked ? 0 : 1, o.Sfx, o.AudioDevice);
        });
        imageBox = Add(scene, new ImageBox(), 640, 400, 100, 100, null);
        imageBox.Image = new ImageAsset("/Application/assets/picture.png");
        UISystem.SetScene(scene);

        var clock = TestClock.StartNew();
        Overlay.Providers.Add(() => $"clock {TestClock.Elapsed(clock).TotalSeconds:F1} s");
    }

    static T Add<T>(Scene scene, T w, float x, float y, float width, float height, Action tap) where T : Widget
    {
        w.X = x; w.Y = y; w.Width = width; w.Height = height;
        scene.RootWidget.AddChildLast(w);
        widgets.Add((w, tap));
        return w;
    }

    static void Update()
    {
        var pad = GamePad.GetData(0);
        if ((pad.Buttons & GamePadButtons.Left) != 0) spriteX -= 4;
        if ((pad.Buttons & GamePadButtons.Right) != 0) spriteX += 4;
        if ((pad.Buttons & GamePadButtons.Up) != 0) spriteY -= 4;
        if ((pad.Buttons & GamePadButtons.Down) != 0) spriteY += 4;
        spriteX += pad.AnalogLeftX * 4;
        spriteY += pad.AnalogLeftY * 4;
        if ((pad.ButtonsDown & GamePadButtons.Circle) != 0) InputState.Rumble(1, 200);

        foreach (var touch in Touch.GetData(0))
        {
            if (touch.Status != TouchStatus.Down) continue;
            float x = (touch.X + .5f) * Platform.ScreenWidth, y = (touch.Y + .5f) * Platform.ScreenHeight;
            var hit = widgets.FirstOrDefault(t => t.Tap != null && Inside(t.Widget, x, y));
            if (hit.Tap != null) hit.Tap();
            else { spriteX = x - 16; spriteY = y - 16; }
        }
    }

    static bool Inside(Widget w, float x, float y)
    {
        var p = w.ConvertLocalToScreen(0, 0);
        return x >= p.X && y >= p.Y && x < p.X + w.Width && y < p.Y + w.Height;
    }

    static void Draw(Texture2D texture, float x, float y, float w, float h, float r = 1, float g = 1, float b = 1, VertexBuffer vb = null)
    {
        graphics.SetShaderProgram(shader);
        graphics.SetVertexBuffer(0, vb ?? plain);
        graphics.SetTexture(0, texture);
        shader.SetUniformValue(rect, [x, y, w, h]);
        shader.SetUniformValue(color, [r, g, b, 1]);
        graphics.DrawArrays(DrawMode.TriangleStrip, 0, 4);
    }

    static void Render()
    {
        graphics.SetClearColor(.1f, .1f, .3f, 1);
        graphics.Clear();
        graphics.Enable(EnableMode.Blend);
        graphics.SetBlendFunc(BlendFuncMode.Add, BlendFuncFactor.SrcAlpha, BlendFuncFactor.OneMinusSrcAlpha);
        Draw(picture, 40, 40, 192, 192, vb: shaded);
        Draw(rendered, 600, 60, 128, 128);
        Draw(text, 280, 60, 256, 32);
        foreach (var (w, _) in widgets)
        {
            var p = w.ConvertLocalToScreen(0, 0);
            if (w is ImageBox box) { if (box.Image != null) Draw(box.Image.Texture, p.X, p.Y, w.Width, w.Height); }
            else Draw(white, p.X, p.Y, w.Width, w.Height, .6f, .6f, .6f);
        }
        if (mute.Checked) Draw(white, 535, 435, 30, 30, 0, .8f, 0);
        Draw(picture, spriteX, spriteY, 32, 32);
        graphics.SwapBuffers();
    }
}
