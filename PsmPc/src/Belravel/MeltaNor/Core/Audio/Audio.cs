/*
 * Status values for background music (stopped, playing, paused) and for sound effects, which have
 * no paused state.
 */
namespace Belravel.MeltaNor.Core.Audio
{
    public enum BgmStatus : uint { Stopped = 0, Playing = 1, Paused = 2 }
    public enum SoundStatus : uint { Stopped = 0, Playing = 1 }
}
