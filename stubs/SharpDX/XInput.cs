// Stands in for the SharpDX gamepad API (SharpDX.XInput) where the real packages cannot be had.
// No controller is ever connected, so the polling loop runs and idles.
using System;

namespace SharpDX.XInput
{
    public enum UserIndex
    {
        One,
        Two,
        Three,
        Four,
    }

    // XInput's button bits, which are also the key numbers that App sends
    [Flags]
    public enum GamepadButtonFlags : ushort
    {
        None = 0,
        DPadUp = 0x0001,
        DPadDown = 0x0002,
        DPadLeft = 0x0004,
        DPadRight = 0x0008,
        Start = 0x0010,
        Back = 0x0020,
        LeftThumb = 0x0040,
        RightThumb = 0x0080,
        LeftShoulder = 0x0100,
        RightShoulder = 0x0200,
        A = 0x1000,
        B = 0x2000,
        X = 0x4000,
        Y = 0x8000,
    }

    public struct Gamepad
    {
        public GamepadButtonFlags Buttons;
        public byte LeftTrigger;
        public byte RightTrigger;
        public short LeftThumbX;
        public short LeftThumbY;
        public short RightThumbX;
        public short RightThumbY;
    }

    public struct State
    {
        public Gamepad Gamepad;
    }

    public class Controller
    {
        public Controller(UserIndex userIndex)
        {
        }

        public bool IsConnected
        {
            get { return false; }
        }

        public State GetState()
        {
            throw NoGamepad.Error();
        }
    }
}
