using Silk.NET.OpenAL;

namespace PsmPc;

/// <summary>Audio over Silk.NET.OpenAL. Decoded PCM lives in a Clip; Players own a source and travel as handles.
/// BGM players stop each other when started; the rest are sound effects.</summary>
public static class Audio
{
    /// <summary>
    /// One lock guards the handle tables, the live list and every AL call that touches a source or
    /// buffer.
    /// </summary>
    private static readonly object gate = new();
    internal static readonly HandleTable<Clip> Clips = new();
    internal static readonly HandleTable<Player> Players = new();
    private static readonly List<Player> live = [];

    private static AL? al;
    private static ALContext? alc;
    private static unsafe Device* device;
    private static unsafe Context* context;
    private static bool failed;

    /// <summary>
    /// Lazy init. Once it fails it stays off, and every call sees al == null, until Reopen clears
    /// failed.
    /// </summary>
    private static unsafe bool Ready()
    {
        if (al != null) return true;
        if (failed) return false;
        try
        {
            alc = ALContext.GetApi(true);
            al = AL.GetApi(true);
            string dev = Platform.Options.AudioDevice;
            // An empty or "default" setting opens the system default. A named device that won't
            // open falls back to the default too.
            device = string.IsNullOrEmpty(dev) || dev == "default" ? null : alc.OpenDevice(dev);
            if (device == null) device = alc.OpenDevice("");
            if (device == null) throw new InvalidOperationException("no audio device");
            context = alc.CreateContext(device, null);
            alc.MakeContextCurrent(context);
            UpdateListener();
            return true;
        }
        catch (Exception ex)
        {
            failed = true;
            // Nulling al is what turns audio off. Every other path checks it before calling into
            // AL.
            al = null;
            Platform.Log("audio disabled: " + ex.Message);
            return false;
        }
    }

    /// <summary>Apply the master gate: background muting and the user's master slider live on the listener.</summary>
    public static void UpdateListener()
    {
        if (al == null) return;
        RuntimeOptions o = Platform.Options;
        // An unfocused window with muting enabled gets gain 0. Otherwise the master slider is
        // clamped to 0..1.
        bool gated = o.MuteInBackground && !Platform.Focused;
        al.SetListenerProperty(ListenerFloat.Gain, gated ? 0f : Math.Clamp(o.Master, 0f, 1f));
    }

    public static unsafe List<string> ListDevices()
    {
        var list = new List<string>();
        try
        {
            // Uses the open context's API if there is one. Any failure returns an empty list.
            if ((alc ?? ALContext.GetApi(true)).TryGetExtension<Silk.NET.OpenAL.Extensions.Enumeration.Enumeration>(null, out var e))
                list.AddRange(e.GetStringList(Silk.NET.OpenAL.Extensions.Enumeration.GetEnumerationContextStringList.DeviceSpecifiers));
        }
        catch { }
        return list;
    }

    /// <summary>Reopen the device after a settings change, keeping handles valid.</summary>
    public static unsafe void Reopen()
    {
        lock (gate)
        {
            if (al != null)
            {
                // Sources belong to the old context, so they are stopped and deleted before it is
                // destroyed.
                foreach (Player p in live) { al.SourceStop(p.Source); al.DeleteSource(p.Source); p.Source = 0; }
                alc!.MakeContextCurrent(null);
                alc.DestroyContext(context);
                alc.CloseDevice(device);
                al = null;
            }
            failed = false;
            // Buffer names from the old device mean nothing now. Zero makes EnsureBuffer upload
            // again on the next start.
            foreach (Player p in live) if (p.Clip != null) p.Clip.Buffer = 0;
            // If the new device fails, sources stay 0 and every player call on them does nothing.
            if (Ready()) foreach (Player p in live) p.Source = al!.GenSource();
        }
    }

    public static unsafe void Shutdown()
    {
        if (al == null) return;
        lock (gate)
        {
            foreach (Player p in live) al.SourceStop(p.Source);
            alc!.MakeContextCurrent(null);
            alc.DestroyContext(context);
            alc.CloseDevice(device);
            al = null;
        }
    }

    internal static Clip DecodeWav(byte[] d)
    {
        // Only a minimal RIFF/WAVE check: byte 0 must be 'R' and byte 8 'W'.
        if (d.Length < 12 || d[0] != 'R' || d[8] != 'W') throw new InvalidDataException("not a WAV file");
        int pos = 12, channels = 0, rate = 0, bits = 0, format = 0;
        while (pos + 8 <= d.Length)
        {
            string id = System.Text.Encoding.ASCII.GetString(d, pos, 4);
            int size = BitConverter.ToInt32(d, pos + 4);
            int body = pos + 8;
            if (id == "fmt ")
            {
                format = BitConverter.ToUInt16(d, body);
                channels = BitConverter.ToUInt16(d, body + 2);
                rate = BitConverter.ToInt32(d, body + 4);
                bits = BitConverter.ToUInt16(d, body + 14);
            }
            else if (id == "data")
            {
                // A data chunk that claims more than the file holds is cut to the bytes present.
                size = Math.Min(size, d.Length - body);
                // A fmt chunk must come before data, or format is still 0 and this throws. Tags 1,
                // 3 and 0xFFFE are PCM, IEEE float and extensible.
                if ((format != 1 && format != 3 && format != 0xFFFE) || (bits != 8 && bits != 16 && bits != 24 && bits != 32))
                    throw new NotSupportedException($"WAV format {format}/{bits}bit");
                short[] s;
                if (bits == 24)
                {
                    s = new short[size / 3];
                    // 24-bit little-endian samples keep their top two bytes and drop the lowest.
                    for (int i = 0; i < s.Length; i++) s[i] = (short)(d[body + i * 3 + 1] | (d[body + i * 3 + 2] << 8));
                }
                else if (bits == 32)
                {
                    s = new short[size / 4];
                    // Float samples are scaled and clamped, so 1.5 gives 32767. Other 32-bit data,
                    // extensible included, is read as int and keeps its high 16 bits.
                    for (int i = 0; i < s.Length; i++)
                        s[i] = format == 3 ? (short)Math.Clamp((int)(BitConverter.ToSingle(d, body + i * 4) * 32767f), short.MinValue, short.MaxValue)
                             : (short)(BitConverter.ToInt32(d, body + i * 4) >> 16);
                }
                else if (bits == 16)
                {
                    s = new short[size / 2];
                    Buffer.BlockCopy(d, body, s, 0, s.Length * 2);
                }
                else
                {
                    s = new short[size];
                    // 8-bit WAV is unsigned around 128: 255 gives 32512, 0 gives -32768.
                    for (int i = 0; i < size; i++) s[i] = (short)((d[body + i] - 128) << 8);
                }
                return new Clip { Samples = s, Channels = channels, Rate = rate };
            }
            // Chunks are padded to even length, so a 5-byte chunk advances 6 bytes.
            pos = body + size + (size & 1);
        }
        throw new InvalidDataException("WAV has no data chunk");
    }

    /// <summary>MP3 via NLayer. It decodes to float PCM, converted here to interleaved shorts like the WAV path,
    /// so both formats share one buffer upload path.</summary>
    internal static Clip DecodeMp3(byte[] d)
    {
        using var mp3 = new NLayer.MpegFile(new MemoryStream(d));
        List<short> pcm = new(1 << 20);
        float[] buf = new float[8192];
        int n;
        // Samples are scaled and clamped the same way as float WAV.
        while ((n = mp3.ReadSamples(buf, 0, buf.Length)) > 0)
            for (int i = 0; i < n; i++) pcm.Add((short)Math.Clamp((int)(buf[i] * 32767f), short.MinValue, short.MaxValue));
        return new Clip { Samples = pcm.ToArray(), Channels = mp3.Channels, Rate = mp3.SampleRate };
    }

    /// <summary>
    /// Anything without the RIFF magic goes to the MP3 decoder.
    /// </summary>
    internal static Clip Decode(byte[] d) => d.Length >= 4 && d[0] == 'R' && d[1] == 'I' && d[2] == 'F' && d[3] == 'F'
        ? DecodeWav(d) : DecodeMp3(d);

    // ---- buffers: per Clip, uploaded lazily. AL buffers are shared by every source playing a Clip ----

    private static unsafe void EnsureBuffer(Clip c)
    {
        if (c.Buffer != 0 || c.Samples == null) return;
        c.Buffer = al!.GenBuffer();
        // Any channel count other than 2 is uploaded as mono. The byte length is the sample count
        // times 2.
        BufferFormat fmt = c.Channels == 2 ? BufferFormat.Stereo16 : BufferFormat.Mono16;
        fixed (short* p = c.Samples)
            al.BufferData(c.Buffer, fmt, p, c.Samples.Length * 2, c.Rate);
    }

    // ---- handle-facing, called from LauncherAudio on the caller's thread ----

    /// <summary>Background decode: wrap the data and fill the Clip off-thread, so several decodes can run together
    /// instead of one file at a time on the calling thread.</summary>
    internal static int NewClip(byte[] data, bool async)
    {
        var c = new Clip();
        // With async, Samples stays null until Resolve sees the task finished.
        if (async) c.Pending = Task.Run(() => Decode(data));
        else { var d = Decode(data); c.Samples = d.Samples; c.Channels = d.Channels; c.Rate = d.Rate; }
        lock (gate) return Clips.Add(c);
    }

    /// <summary>Moves a finished async decode into the Clip. Called from every path that reads Samples.</summary>
    private static void Resolve(Clip c)
    {
        // Never blocks. A decode that threw rethrows from Result here, once: Pending is cleared first.
        if (c.Pending == null || !c.Pending.IsCompleted) return;
        var t = c.Pending; c.Pending = null;
        var d = t.Result;
        c.Samples = d.Samples; c.Channels = d.Channels; c.Rate = d.Rate;
        if (Platform.Verbose) Platform.Log($"bgm decoded: {c.Seconds:F1}s {c.Channels}ch {c.Rate}Hz");
    }

    internal static void ReleaseClip(int handle)
    {
        lock (gate)
        {
            var c = Clips.Release(handle);
            if (c == null) return;
            c.Released = true;
            FreeClipIfUnused(c);
        }
    }

    /// <summary>A Clip's AL buffer is shared across players, so it can't be freed until the clip handle is released
    /// and the last player using it is gone.</summary>
    private static void FreeClipIfUnused(Clip c)
    {
        // Frees only after the handle is released, no player holds the clip, and a buffer was
        // actually uploaded.
        if (c.Released && c.Players == 0 && c.Buffer != 0 && al != null) { al.DeleteBuffer(c.Buffer); c.Buffer = 0; }
    }

    internal static int NewPlayer(int clipHandle, bool bgm)
    {
        lock (gate)
        {
            var c = Clips.Get(clipHandle);
            var p = new Player { Clip = c, IsBgm = bgm };
            // The player count keeps the shared buffer alive after the clip handle is released.
            if (c != null) c.Players++;
            // Without audio the handle is still valid. Its Source stays 0, so it stays silent.
            if (Ready()) p.Source = al!.GenSource();
            live.Add(p);
            return Players.Add(p);
        }
    }

    internal static void ReleasePlayer(int handle)
    {
        lock (gate)
        {
            var p = Players.Release(handle);
            if (p == null) return;
            live.Remove(p);
            if (al != null && p.Source != 0) { al.SourceStop(p.Source); al.DeleteSource(p.Source); }
            if (p.Clip != null) { p.Clip.Players--; FreeClipIfUnused(p.Clip); }
        }
    }

    internal static Player? GetPlayer(int h) => Players.Get(h);

    private static void ApplyProps(Player p)
    {
        if (al == null || p.Source == 0) return;
        // Final gain is volume times the category slider: volume 0.8 with music 0.5 gives 0.4.
        float kind = p.IsBgm ? Platform.Options.Music : Platform.Options.Sfx;
        al.SetSourceProperty(p.Source, SourceFloat.Gain, Math.Clamp(p.Volume, 0f, 1f) * Math.Clamp(kind, 0f, 1f));
        al.SetSourceProperty(p.Source, SourceFloat.Pitch, Math.Clamp(p.Rate, 0.5f, 2f));
        al.SetSourceProperty(p.Source, SourceBoolean.Looping, p.Loop);
        al.SetSourceProperty(p.Source, SourceBoolean.SourceRelative, true);
        float pan = Math.Clamp(p.Pan, -1f, 1f);
        // Pan places the source on the unit circle in front of the listener. Pan 0 gives (0,0,-1),
        // pan 0.6 gives (0.6,0,-0.8).
        al.SetSourceProperty(p.Source, SourceVector3.Position, pan, 0, -MathF.Sqrt(1 - pan * pan));
    }

    internal static void Play(Player p)
    {
        lock (gate)
        {
            if (!Ready() || p.Source == 0 || p.Clip == null) return;
            // Only one BGM at a time. Others that are playing or waiting on a decode are stopped.
            if (p.IsBgm)
                foreach (Player other in live)
                    if (!ReferenceEquals(other, p) && other.IsBgm && (IsPlaying(other) || other.PlayPending)) StopLocked(other);
            Resolve(p.Clip);
            // Decode not finished yet. Update starts the player once Samples appear.
            if (p.Clip.Samples == null) { p.PlayPending = true; p.Paused = false; return; }
            StartLocked(p);
        }
    }

    private static void StartLocked(Player p)
    {
        if (Platform.Verbose && p.IsBgm) Platform.Log($"bgm play ({p.Clip!.Seconds:F1}s, loop={p.Loop}, vol={p.Volume})");
        EnsureBuffer(p.Clip!);
        // A source must be stopped before its buffer is rebound.
        al!.SourceStop(p.Source);
        al.SetSourceProperty(p.Source, SourceInteger.Buffer, (int)p.Clip!.Buffer);
        ApplyProps(p);
        al.SourcePlay(p.Source);
        p.PlayPending = false;
        p.Paused = false;
    }
    internal static void Stop(Player p) { lock (gate) StopLocked(p); }
    private static void StopLocked(Player p)
    {
        // Clearing PlayPending keeps Update from starting a player that was stopped while it
        // waited.
        p.PlayPending = false;
        p.Paused = false;
        if (al != null && p.Source != 0) al.SourceStop(p.Source);
    }

    /// <summary>SourcePause halts the source where it is, so a Pause/Resume pair continues the track instead of
    /// restarting it from 0.</summary>
    internal static void Pause(Player p) { lock (gate)
    {
        if (al == null || p.Source == 0) return;
        // Only a playing source is paused. Paused is what lets Resume restart it.
        if (IsPlaying(p)) { al.SourcePause(p.Source); p.Paused = true; }
    } }
    internal static void Resume(Player p) { lock (gate)
    {
        if (al == null || p.Source == 0 || !p.Paused) return;
        al.SourcePlay(p.Source); p.Paused = false;
    } }

    internal static bool IsPlaying(Player p)
    {
        if (al == null || p.Source == 0) return false;
        al.GetSourceProperty(p.Source, GetSourceInteger.SourceState, out int st);
        return (SourceState)st == SourceState.Playing;
    }

    internal static void SetProps(Player p) { lock (gate) ApplyProps(p); }
    /// <summary>Every live player takes the changed music and effect gains.</summary>
    internal static void SetAllProps() { lock (gate) foreach (Player p in live) ApplyProps(p); }

    internal static double Position(Player p)
    {
        if (al == null || p.Source == 0) return 0;
        // Offset in seconds within the source's current buffer.
        al.GetSourceProperty(p.Source, SourceFloat.SecOffset, out float s);
        return s;
    }
    internal static void Seek(Player p, double seconds)
    {
        if (al != null && p.Source != 0) al.SetSourceProperty(p.Source, SourceFloat.SecOffset, (float)seconds);
    }

    /// <summary>Start any player whose Play waited on a background decode - call once a frame.</summary>
    public static void Update()
    {
        // Resolve and StartLocked only run for players still flagged PlayPending. A player whose decode
        // failed stops waiting.
        if (al == null) return;
        lock (gate)
            foreach (var p in live)
                if (p.PlayPending && p.Clip != null)
                {
                    p.PlayPending = false; Resolve(p.Clip);
                    if (p.Clip.Samples != null) StartLocked(p); else p.PlayPending = p.Clip.Pending != null;
                }
    }
}

/// <summary>Handle-based audio entry points for the launcher: sounds load as effect players, music as BGM players
/// decoded in the background.</summary>
public static class LauncherAudio
{
    public static int LoadSound(byte[] wav) => Audio.NewPlayer(Audio.NewClip(wav, false), false);
    /// <summary>
    /// Music is decoded in the background. Sounds are decoded before the call returns.
    /// </summary>
    public static int LoadMusic(byte[] mp3) => Audio.NewPlayer(Audio.NewClip(mp3, true), true);

    public static void Play(int player, float volume = 1, bool loop = false)
    {
        var p = Audio.GetPlayer(player); if (p == null) return;
        p.Volume = volume; p.Loop = loop;
        Audio.Play(p);
    }
    public static void Stop(int player) { var p = Audio.GetPlayer(player); if (p != null) Audio.Stop(p); }
    /// <summary>
    /// Counts as playing while still waiting on its decode.
    /// </summary>
    public static bool IsPlaying(int player) { var p = Audio.GetPlayer(player); return p != null && (p.PlayPending || Audio.IsPlaying(p)); }
    public static void Update() => Audio.Update();

    /// <summary>Master / BGM / SE gains plus device selection, from the launcher's sliders. Only a changed device
    /// reopens the context.</summary>
    public static void Configure(float master, float music, float sfx, string? device)
    {
        var o = Platform.Options;
        o.Master = master; o.Music = music; o.Sfx = sfx;
        // Null counts as "default", so switching between them does not reopen.
        if ((o.AudioDevice ?? "default") != (device ?? "default")) { o.AudioDevice = device; Audio.Reopen(); }
        Audio.UpdateListener();
        Audio.SetAllProps();
    }
    public static List<string> Devices() => Audio.ListDevices();
}
