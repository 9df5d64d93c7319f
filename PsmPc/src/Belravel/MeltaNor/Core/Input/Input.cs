/*
 * Plain structs carry one frame's gamepad and touch input. GamePadButtons is a set of flags with
 * one bit per button, tested and combined bitwise.
 */
namespace Belravel.MeltaNor.Core.Input
{
    [System.Flags]
    public enum GamePadButtons : uint
    {
        Left = 1, Up = 2, Right = 4, Down = 8, Square = 16, Cross = 32, Circle = 64, Triangle = 128,
        L = 256, R = 512, Start = 1024, Select = 2048,
    }

    public struct GamePadData
    {
        public bool Skip;
        /// <summary>
        /// Each field is a button mask, tested with a bitwise AND such as Buttons &amp;
        /// GamePadButtons.Cross.
        /// </summary>
        public GamePadButtons Buttons, ButtonsPrev, ButtonsDown, ButtonsUp;
        public float AnalogLeftX, AnalogLeftY, AnalogRightX, AnalogRightY;
    }

    public enum TouchStatus : uint { None = 0, Down = 1, Up = 2, Move = 3 }

    /// <summary>X and Y run from -0.5 to 0.5 over the screen, (0, 0) at its centre.</summary>
    public struct TouchData
    {
        public bool Skip;
        public int ID;
        public TouchStatus Status;
        public float X, Y;
    }
}
