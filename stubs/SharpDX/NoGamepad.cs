// Stands in for the SharpDX gamepad API where the real packages cannot be had.
// This machine has no gamepad, so whatever only an attached device reaches throws this.
using System;

namespace SharpDX
{
    internal static class NoGamepad
    {
        public static Exception Error()
        {
            return new InvalidOperationException("No gamepad is attached");
        }
    }
}
