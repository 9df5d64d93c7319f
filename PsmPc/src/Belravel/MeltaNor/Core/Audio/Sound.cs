using PsmPc;

namespace Belravel.MeltaNor.Core.Audio
{
    /// <summary>A sound effect, decoded at once (WAV or MP3).</summary>
    public class Sound : IDisposable
    {
        internal int Handle;
        public Sound(string file) => Handle = PsmPc.Audio.NewClip(Platform.ReadFile(file), false);
        public SoundPlayer CreatePlayer() => new(PsmPc.Audio.NewPlayer(Handle, false));
        public void Dispose() { PsmPc.Audio.ReleaseClip(Handle); Handle = 0; }
    }

    /// <summary>Music, decoded in the background; one plays at a time.</summary>
    public class Bgm : IDisposable
    {
        internal int Handle;
        public Bgm(string file) => Handle = PsmPc.Audio.NewClip(Platform.ReadFile(file), true);
        public BgmPlayer CreatePlayer() => new(PsmPc.Audio.NewPlayer(Handle, true));
        public void Dispose() { PsmPc.Audio.ReleaseClip(Handle); Handle = 0; }
    }

    /// <summary>What both players share: a backend Player, its volume and loop applied through Audio.SetProps.</summary>
    public abstract class AudioPlayer : IDisposable
    {
        internal int Handle;
        internal Player P => PsmPc.Audio.P(Handle)!;
        internal AudioPlayer(int handle) => Handle = handle;

        /// <summary>Sets one of the player's properties and applies them all.</summary>
        internal void Set(Action<Player> set) { set(P); PsmPc.Audio.SetProps(P); }

        public void Play() => PsmPc.Audio.Play(P);
        public void Stop() => PsmPc.Audio.Stop(P);
        public float Volume { get => P.Volume; set => Set(p => p.Volume = value); }
        public bool Loop { get => P.Loop; set => Set(p => p.Loop = value); }
        public void Dispose() { PsmPc.Audio.ReleasePlayer(Handle); Handle = 0; }
    }

    public class SoundPlayer : AudioPlayer
    {
        internal SoundPlayer(int handle) : base(handle) { }
        /// <summary>-1 left to 1 right.</summary>
        public float Pan { get => P.Pan; set => Set(p => p.Pan = value); }
        public float PlaybackRate { get => P.Rate; set => Set(p => p.Rate = value); }
        public SoundStatus Status => PsmPc.Audio.IsPlaying(P) ? SoundStatus.Playing : SoundStatus.Stopped;
    }

    public class BgmPlayer : AudioPlayer
    {
        internal BgmPlayer(int handle) : base(handle) { }
        public void Pause() => PsmPc.Audio.Pause(P);
        public void Resume() => PsmPc.Audio.Resume(P);
        /// <summary>Seconds into the music.</summary>
        public double Time { get => PsmPc.Audio.Position(P); set => PsmPc.Audio.Seek(P, value); }
        /// <summary>Playing while it waits on its decode too.</summary>
        public BgmStatus Status => P.Paused ? BgmStatus.Paused
            : P.PlayPending || PsmPc.Audio.IsPlaying(P) ? BgmStatus.Playing : BgmStatus.Stopped;
    }
}
