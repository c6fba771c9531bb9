// Stands in for the SharpDX gamepad API (SharpDX.DirectInput) where the real packages cannot be had.
// No device is ever listed, so the polling loop runs and idles.
using System;
using System.Collections.Generic;

namespace SharpDX.DirectInput
{
    public enum DeviceType
    {
        Gamepad,
    }

    public enum DeviceEnumerationFlags
    {
        AllDevices,
    }

    public class DeviceInstance
    {
        public Guid InstanceGuid { get; set; }
        public Guid ProductGuid { get; set; }
        public string ProductName { get; set; }
        public string InstanceName { get; set; }
    }

    public class DirectInput
    {
        /// <summary>
        /// Ignores both arguments and always returns an empty list, unlike SharpDX, which lists the
        /// attached devices of the given type.
        /// </summary>
        public IList<DeviceInstance> GetDevices(DeviceType deviceType, DeviceEnumerationFlags flags)
        {
            return new List<DeviceInstance>();
        }
    }

    public class JoystickState
    {
        public bool[] Buttons = new bool[128];
        public int X;
        public int Y;
        public int Z;
        public int RotationX;
        public int RotationY;
        public int RotationZ;
        public int[] Sliders = new int[2];
    }

    public class Joystick : IDisposable
    {
        public Joystick(DirectInput directInput, Guid deviceGuid)
        {
            throw NoGamepad.Error();
        }

        public void Acquire()
        {
            throw NoGamepad.Error();
        }

        public void GetCurrentState(ref JoystickState state)
        {
            throw NoGamepad.Error();
        }

        public void GetObjectInfoByName(string name)
        {
            throw NoGamepad.Error();
        }

        public void Dispose()
        {
        }
    }
}
