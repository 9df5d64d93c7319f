namespace PsmPc;

/// <summary>Decoded PCM, interleaved 16-bit, with the AL buffer it is uploaded to and the players that share it.</summary>
internal sealed class Clip
{
    public short[]? Samples;
    public int Channels, Rate;
    /// <summary>A background decode, moved into Samples by Audio.Resolve once it finishes.</summary>
    public Task<Clip>? Pending;
    public uint Buffer;
    public int Players;
    public bool Released;
    /// <summary>The clip's length.</summary>
    public double Seconds => Samples == null || Channels <= 0 || Rate <= 0 ? 0 : Samples.Length / (double)Channels / Rate;
}

/// <summary>One AL source playing a Clip, with the properties Audio applies to it.</summary>
internal sealed class Player
{
    public Clip? Clip;
    public bool IsBgm;
    public uint Source;
    public float Volume = 1, Pan, Rate = 1;
    public bool Loop, PlayPending, Paused;
}
