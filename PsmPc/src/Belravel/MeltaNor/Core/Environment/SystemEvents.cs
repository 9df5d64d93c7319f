using PsmPc;

namespace Belravel.MeltaNor.Core.Environment
{
    public static class SystemEvents
    {
        /// <summary>Once a frame: the window's events, this frame's input, and music waiting on its decode.</summary>
        public static void CheckEvents()
        {
            Platform.PumpEvents();
            InputState.Latch();
            PsmPc.Audio.Update();
        }
    }
}
