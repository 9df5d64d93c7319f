using PsmPc;

namespace Belravel.MeltaNor.Core.Input
{
    public static class GamePad
    {
        /// <summary>The buttons and sticks latched this frame, with their edges.</summary>
        public static GamePadData GetData(int index)
        {
            var d = new GamePadData();
            InputState.Fill(ref d);
            return d;
        }
    }

    public static class Touch
    {
        /// <summary>The touches latched this frame.</summary>
        public static List<TouchData> GetData(int index)
        {
            var data = new TouchData[1];
            return data.Take(InputState.FillTouch(data)).ToList();
        }
    }
}
