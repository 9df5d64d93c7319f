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
        internal Player Player => PsmPc.Audio.GetPlayer(Handle)!;
        internal AudioPlayer(int handle) => Handle = handle;

        /// <summary>Sets one of the player's properties and applies them all.</summary>
        internal void Set(Action<Player> set) { set(Player); PsmPc.Audio.SetProps(Player); }

        public void Play() => PsmPc.Audio.Play(Player);
        public void Stop() => PsmPc.Audio.Stop(Player);
        public float Volume { get => Player.Volume; set => Set(p => p.Volume = value); }
        public bool Loop { get => Player.Loop; set => Set(p => p.Loop = value); }
        public void Dispose() { PsmPc.Audio.ReleasePlayer(Handle); Handle = 0; }
    }

    public class SoundPlayer : AudioPlayer
    {
        internal SoundPlayer(int handle) : base(handle) { }
        /// <summary>-1 left to 1 right.</summary>
        public float Pan { get => Player.Pan; set => Set(p => p.Pan = value); }
        public float PlaybackRate { get => Player.Rate; set => Set(p => p.Rate = value); }
        public SoundStatus Status => PsmPc.Audio.IsPlaying(Player) ? SoundStatus.Playing : SoundStatus.Stopped;
    }

    public class BgmPlayer : AudioPlayer
    {
        internal BgmPlayer(int handle) : base(handle) { }
        public void Pause() => PsmPc.Audio.Pause(Player);
        public void Resume() => PsmPc.Audio.Resume(Player);
        /// <summary>Seconds into the music.</summary>
        public double Time { get => PsmPc.Audio.Position(Player); set => PsmPc.Audio.Seek(Player, value); }
        /// <summary>Playing while it waits on its decode too.</summary>
        public BgmStatus Status => Player.Paused ? BgmStatus.Paused
            : Player.PlayPending || PsmPc.Audio.IsPlaying(Player) ? BgmStatus.Playing : BgmStatus.Stopped;
    }
}
