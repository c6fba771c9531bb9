using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using NLog;
using System.IO;
using System.Diagnostics;
using SharpDX.XInput;
using SharpDX.DirectInput;

namespace AlveNix
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        Logger _log;

        // Protocol version - this will be compared against a version number in the
        // ObtaNix app to protect against version conflicts
        const string OBTANIX_VERSION = "3.0";

        // This object stores DirectInput multi gamepad state
        Dictionary<Guid, Joystick> activeDirectInputDevices = new Dictionary<Guid, Joystick>();

        // This object stores current key states for each device for the key up / key down check
        Dictionary<string, Dictionary<int, int>> keyStates = new Dictionary<string, Dictionary<int, int>>();

        // This object stores current trigger states for each device for the value changed check
        Dictionary<string, Dictionary<int, int>> triggerStates = new Dictionary<string, Dictionary<int, int>>();

        // Object for DirectInput context
        DirectInput directInput = new DirectInput();

        // Perform ObtaNix initialization: version check and start reading ObtaNix input
        Task _obtanixReadTask;
        Task _gamepadReadTask;

        bool monitoringActive = false;
        string inputAPI;

        static void AppDomain_CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            _log = LogManager.GetCurrentClassLogger();

            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(AppDomain_CurrentDomain_UnhandledException);

            // The version status message goes out before standard input is read, so the peer sees
            // the protocol version before it sends any command.
            WriteToObtaNix(new ObtaNixStatusMessage("version", OBTANIX_VERSION));

            // The reader loop never returns, so this task keeps one thread-pool thread blocked on
            // standard input for the life of the process.
            _obtanixReadTask = new Task(new Action(() => { this.ReadFromObtaNix(); }));
            _obtanixReadTask.Start();
        }
        
        // Main code execution function - read the gamepad state with XInput or DirectInput
        public void GamepadRead()
        {
            try
            {
                // Setup DirectInput structs
                var state = new JoystickState();

                var controllers = new[] { new Controller(UserIndex.One), new Controller(UserIndex.Two), new Controller(UserIndex.Three), new Controller(UserIndex.Four) };
                var controllerNames = new[] { "1", "2", "3", "4" };

                // Bitmask -> arrayvalue conversion hack
                // The numeric values of the button flags serve both as dictionary keys and as the
                // key numbers sent in key events.
                int[] keys = Enum.GetValues(typeof(GamepadButtonFlags)).Cast<GamepadButtonFlags>().Select(e => (int)e).ToArray();

                while (true)
                {
                    // A 10 ms sleep gives roughly 100 polls per second for whichever API is
                    // selected.
                    Thread.Sleep(10);

                    if (inputAPI == "xinput")
                    {

                        for (int c = 0; c < controllers.Length; c++)
                        {
                            var controller = controllers[c];
                            var controllerName = controllerNames[c];

                            if (controller.IsConnected)
                            {
                                // The first sighting of a slot creates its state tables and sends
                                // one gamepad event. Entries are never removed on this path, so a
                                // controller that reconnects keeps its last states and is not
                                // announced again.
                                if (!keyStates.ContainsKey(controllerName))
                                {
                                    _log.Info("Gamepad " + controllerName);
                                    var k_state = new Dictionary<int, int>();
                                    for (int i = 0; i < keys.Length; i++)
                                    {
                                        k_state[keys[i]] = 0;
                                    }
                                    keyStates.Add(controllerName, k_state);

                                    var t_state = new Dictionary<int, int>();
                                    // There are 8 axis slots, matching axesValues below. Slots 4
                                    // and 5 stay at 0 and are never sent on the XInput path.
                                    for (int i = 0; i < 6 + 2; i++)
                                    {
                                        t_state[i] = 0;
                                    }
                                    triggerStates.Add(controllerName, t_state);

                                    WriteToObtaNix(new AlveNixEventMessage(controllerName, "Gamepad " + controllerName));

                                    _log.Info("Ready");
                                }

                                var lastKeyStates = keyStates[controllerName];
                                var lastTriggerStates = triggerStates[controllerName];

                                var gamepadState = controller.GetState();
                                var gamepadButtonFlags = gamepadState.Gamepad.Buttons;


                                //  API preset mapping
                                //
                                //  Xbox 360 controller mapping: https://docs.microsoft.com/en-us/windows/win32/xinput/getting-started-with-xinput
                                //
                                //  Axes 0: left stick, x axis
                                //  Axes 1: left stick, y axis
                                //  Axes 2: right stick, x axis
                                //  Axes 3: right stick, y axis
                                //  Axes 4: unmapped (xinput has a shared trigger but this interface doesn't support it)
                                //  Axes 5: unmapped (xinput has a shared trigger but this interface doesn't support it)
                                //  Axes 6: left trigger
                                //  Axes 7: right trigger
                                //
                                //  Buttons mapping also follows the Getting Started page above
                                //


                                // Button states

                                for (int i = 0; i < keys.Length; i++)
                                {
                                    int k = keys[i];

                                    // Enum.HasFlag with a zero value always returns true, so a
                                    // zero member would otherwise be reported as permanently
                                    // pressed.
                                    if (k != 0)
                                    {
                                        if (gamepadButtonFlags.HasFlag((GamepadButtonFlags)k)) // Key down
                                        {
                                            // Only transitions are reported. A button held across
                                            // many polls produces one down event and, later, one
                                            // up event.
                                            if (lastKeyStates[k] != 1) // Key down but last key was up
                                            {
                                                lastKeyStates[k] = 1;
                                                WriteToObtaNix(new ObtaNixKeyEventMessage(controllerName, k, 1));
                                            }
                                        }
                                        else
                                        {
                                            if (lastKeyStates[k] != 0) // Key up but last key was down
                                            {
                                                lastKeyStates[k] = 0;
                                                WriteToObtaNix(new ObtaNixKeyEventMessage(controllerName, k, 0));
                                            }
                                        }
                                    }
                                }


                                // Axes

                                short[] axesValues = new short[] { gamepadState.Gamepad.LeftThumbX, gamepadState.Gamepad.LeftThumbY,
                                                                   gamepadState.Gamepad.RightThumbX, gamepadState.Gamepad.RightThumbY,
                                                                   0, 0,
                                                                   gamepadState.Gamepad.LeftTrigger, gamepadState.Gamepad.RightTrigger };

                                for (int i = 0; i < axesValues.Length; i++)
                                {
                                    short axVal = axesValues[i];

                                    // Axes 0, 1, 2, 3 are XInput short type
                                    // Key range: -32768 to 32767
                                    if (i < 4)
                                    {
                                        // Stick values are scaled to -100..100. For example, 32767
                                        // becomes 100, 16384 becomes 50 and -32768 becomes
                                        // round(-100.003) = -100.
                                        axVal = (short)Math.Round(axVal / 32767.0 * 100);
                                    }

                                    // Skip uninitialized axes 4 and 5
                                    if (!(i == 4 || i == 5))
                                    {
                                        // Axes 6 and 7 are XInput byte types
                                        // Key range: 0 to 255
                                        if (i == 6 || i == 7)
                                        {
                                            // Trigger values are scaled to 0..100. For example,
                                            // 128 becomes round(50.2) = 50 and 255 becomes 100.
                                            axVal = (short)Math.Round(axVal / 255.0 * 100);
                                        }

                                        // Only changes are sent. Since the stored values start at
                                        // 0, an axis resting at 0 produces no event until it
                                        // moves.
                                        if (axVal != lastTriggerStates[i])
                                        {
                                            lastTriggerStates[i] = axVal;
                                            WriteToObtaNix(new ObtaNixTriggerEventMessage(controllerName, i, axVal));
                                        }
                                    }
                                }

                            }
                        }
                    }
                    // DirectInput API
                    else if (inputAPI == "directinput")
                    {

                        // Look for new devices
                        foreach (var deviceInstance in directInput.GetDevices(SharpDX.DirectInput.DeviceType.Gamepad, DeviceEnumerationFlags.AllDevices))
                        {
                            if (!activeDirectInputDevices.ContainsKey(deviceInstance.InstanceGuid))
                            {
                                _log.Info(deviceInstance.ProductName);
                                _log.Info(deviceInstance.InstanceGuid.ToString());
                                _log.Info(deviceInstance.ProductGuid.ToString());
                                var joystick = new Joystick(directInput, deviceInstance.InstanceGuid);

                                // Acquire and cache current state
                                joystick.Acquire();
                                // One JoystickState is reused for every device. This first read
                                // gives the button count that sizes the key table.
                                joystick.GetCurrentState(ref state);

                                // Store keystates for detecting key up and key down
                                //
                                // The number of keys should be static in the controller state for DirectInput
                                var k_state = new Dictionary<int, int>();
                                for (int i = 0; i < state.Buttons.Length; i++)
                                {
                                    k_state[i] = 0;
                                }
                                keyStates.Add(deviceInstance.InstanceGuid.ToString(), k_state);

                                // Store 8 trigger states for detecting key up and key down
                                //
                                // Preset axes from DirectInput state object that we want to check - other controls on
                                // the gamepad are not supported by DirectInput and are ignored
                                //
                                // We only check for a few controls, since we aren't sure all gamepads will have every
                                // control we're looking for
                                //
                                // If axes aren't present, set value of that key state to invalid (-1000000) - that's
                                // impossible otherwise, since axes will never be over 100.0
                                var t_state = new Dictionary<int, int>();
                                for (int i = 0; i < 6 + 2; i++)
                                {
                                    t_state[i] = 0;
                                }

                                // The order of these names fixes the axis index sent in trigger
                                // events. It must match the order of axesValues in the tracking
                                // loop.
                                var directInputAxesList = new[] { "X", "Y", "RotationX", "RotationY", "Z", "RotationZ", "Sliders0", "Sliders1" };
                                for (int i = 0; i < directInputAxesList.Length; i++)
                                {
                                    try
                                    {
                                        // GetObjectInfoByName throws when the device has no such
                                        // object. The catch turns that into the -1000000 marker.
                                        joystick.GetObjectInfoByName(directInputAxesList[i]);
                                    } 
                                    catch (Exception)
                                    {
                                        // Axis not found, set it to an invalid value in our trigger states
                                        t_state[i] = -1000000;
                                    }
                                }
                                triggerStates.Add(deviceInstance.InstanceGuid.ToString(), t_state);

                                // Add to our cache with all active input devices
                                activeDirectInputDevices.Add(deviceInstance.InstanceGuid, joystick);

                                // For DirectInput, the gamepadID is the instance GUID string. The
                                // same string keys keyStates and triggerStates.
                                WriteToObtaNix(new AlveNixEventMessage(deviceInstance.InstanceGuid.ToString(), deviceInstance.InstanceName));

                                _log.Info("Ready");
                            }
                        }

                        // Track input
                        foreach (var pair in activeDirectInputDevices)
                        {
                            try
                            {
                                // The shared state object is overwritten for each device in turn.
                                pair.Value.GetCurrentState(ref state);
                            }
                            catch (Exception)
                            {
                                // If tracking fails, the device has been disconnected
                                _log.Info("Gamepad disconnected");

                                // The device is disposed and dropped from all three caches. It
                                // will then be found again as a new device, and announced again,
                                // if it reappears in a later enumeration.
                                pair.Value.Dispose();

                                // Remove device from all caches
                                activeDirectInputDevices.Remove(pair.Key);
                                keyStates.Remove(pair.Key.ToString());
                                triggerStates.Remove(pair.Key.ToString());

                                // Break out to prevent the dictionary from being mutated inside our foreach loop
                                break;
                            }

                            var lastTriggerStates = triggerStates[pair.Key.ToString()];
                            var lastKeyStates = keyStates[pair.Key.ToString()];

                            // Button states
                            for (int i = 0; i < state.Buttons.Length; i++)
                            {
                                // Button index i is sent as the key number, so DirectInput key
                                // numbers are positions and not flag values.
                                if (state.Buttons[i] == true)
                                {
                                    if (lastKeyStates[i] != 1) // Key down but last key was up
                                    {
                                        lastKeyStates[i] = 1;
                                        WriteToObtaNix(new ObtaNixKeyEventMessage(pair.Key.ToString(), i, 1));
                                    }
                                }
                                else
                                {
                                    if (lastKeyStates[i] != 0) // Key up but last key was down
                                    {
                                        lastKeyStates[i] = 0;
                                        WriteToObtaNix(new ObtaNixKeyEventMessage(pair.Key.ToString(), i, 0));
                                    }
                                }
                            }


                            // Axes
                            // 
                            // Preset axes from DirectInput state object that we want to check - other controls on
                            // the gamepad are not supported by DirectInput and are ignored
                            //
                            // We only check for a few controls, since we aren't sure all gamepads will have every
                            // control we're looking for
                            //
                            // If axes aren't present, the indices will be set to -1000000, so we don't need to special case 4 and 5
                            // since those axes will never be used for a device
                            //
                            //  Axes 0: left stick, x axis
                            //  Axes 1: left stick, y axis
                            //  Axes 2: right stick, x axis
                            //  Axes 3: right stick, y axis
                            //  Axes 4: z axis (usually triggers)
                            //  Axes 5: rotation z axis (unused on many)
                            //  Axes 6: slider 0
                            //  Axes 7: slider 1 (or the only trigger if only one present)

                            int[] axesValues = new int[] { state.X, state.Y,
                                                         state.RotationX, state.RotationY,
                                                         state.Z, state.RotationZ,
                                                         state.Sliders[0], state.Sliders[1] };
                                                         
                            for (int i = 0; i < axesValues.Length; i++)
                            {
                                int axVal = axesValues[i];

                                // Slots marked -1000000 are never updated, so a missing axis stays
                                // marked and is never sent.
                                if (lastTriggerStates[i] != -1000000)
                                {
                                    // DirectInput axes are 0 to 65535 by default, so we need some
                                    // conversion logic to get to the range we want
                                    int directInputToUse = (int)Math.Round((axVal * 200) / 65535.0 - 100);

                                    // Invert y axes
                                    if (i == 1 || i == 3)
                                    {
                                        // Only the y axes, indices 1 and 3, have their sign
                                        // flipped.
                                        directInputToUse = -directInputToUse;
                                    }

                                    // Update axis value in last trigger states when a change is detected
                                    if (lastTriggerStates[i] != directInputToUse)
                                    {
                                        lastTriggerStates[i] = directInputToUse;
                                        WriteToObtaNix(new ObtaNixTriggerEventMessage(pair.Key.ToString(), i, directInputToUse));
                                    }
                                }
                            }
                        }

                    }
                }
            }
            catch (Exception e)
            {
                _log.Info(e);

                // Polling goes on after a failure, such as a controller that disconnects between
                // the connection check and the state read.
                _gamepadReadTask = new Task(new Action(() => { this.GamepadRead(); }));
                _gamepadReadTask.Start();
            }


        }

        // Read from ObtaNix
        public void ReadFromObtaNix()
        {
            while (true)
            {
                // Open stdin
                var standardInputStream = System.Console.OpenStandardInput();

                int dataLengthSize = 4;
                var dataLengthBytes = new byte[dataLengthSize];

                int read = standardInputStream.Read(dataLengthBytes, 0, dataLengthSize);
                int more = read;
                // The prefix may come in over several reads, so reading goes on until all four
                // bytes are in or standard input has closed.
                while (more > 0 && read < dataLengthSize)
                {
                    more = standardInputStream.Read(dataLengthBytes, read, dataLengthSize - read);
                    read += more;
                }
                // Fewer than four bytes means standard input has closed, so the process ends
                // instead of spinning on an empty stream.
                if (read < dataLengthSize)
                {
                    _log.Info("Exiting due to stdin read of 0");
                    this.Dispatcher.Invoke(() =>
                    {
                        Process.GetCurrentProcess().Kill();
                    });
                    continue;
                }

                // BitConverter uses the machine byte order, which is little-endian on Windows, so
                // this matches the lowest-byte-first prefix written by WriteToObtaNix.
                int dataLength = BitConverter.ToInt32(dataLengthBytes, 0);

                // A negative prefix cannot be a length, so the message is skipped without reading
                // a body.
                if (dataLength < 0)
                {
                    _log.Info("Ignoring message with invalid length " + dataLength);
                    continue;
                }

                // Read the message that ObtaNix will pass to us, growing only with the data actually received
                var messageStream = new MemoryStream();
                // The buffer is capped at 4096 bytes so that a huge prefix does not allocate up
                // front. A prefix of 0 gives an empty buffer, and the loop below never runs.
                byte[] buffer = new byte[Math.Min(dataLength, 4096)];
                // The body is read from standard input itself, so nothing buffers bytes of the next
                // message. It is decoded as UTF-8 once it is all in.
                int length = 0;
                // Reading stops at the declared length or at end of stream, whichever comes
                // first. The length is counted in bytes, as WriteToObtaNix counts it.
                while (length < dataLength)
                {
                    int len = Math.Min(buffer.Length, dataLength - length);
                    int count = standardInputStream.Read(buffer, 0, len);
                    if (count <= 0)
                    {
                        break;
                    }
                    messageStream.Write(buffer, 0, count);
                    length += count;
                }

                // Deserialize and perform the messages
                string data = Encoding.UTF8.GetString(messageStream.ToArray());

                ObtaNixReceivedMessage message = JsonConvert.DeserializeObject<ObtaNixReceivedMessage>(data);
                _log.Debug(data);
                _log.Debug("Monitoring already active: " + monitoringActive);

                // This is overwritten by every message. The polling loop picks up the new value on
                // its next tick. Any value other than "xinput" or "directinput" leaves the loop
                // idle.
                inputAPI = message.inputAPI;

                // Begin monitoring on the UI thread
                if (!monitoringActive)
                {
                    this.Dispatcher.Invoke(() =>
                    {

                        // Open confirmation window
                        var confirmation = new Confirm
                        {
                            ConfirmationText = { Text = "ObtaNix would like to monitor all gamepad activity on your computer." }, // Populate window with text
                            WindowStartupLocation = WindowStartupLocation.CenterScreen, // Position window for visibility
                            Topmost = true,
                        };

                        // Check for authorization
                        if (confirmation.ShowDialog() == true)
                        {
                            _log.Debug("Started monitoring");
                            monitoringActive = true;

                            // This runs at most once, because monitoringActive stays true
                            // afterwards.
                            _gamepadReadTask = new Task(new Action(() => { this.GamepadRead(); }));
                            _gamepadReadTask.Start();
                        }
                        else
                        {
                            // Otherwise exit completely
                            Process.GetCurrentProcess().Kill();
                        }
                    });
                }
            }
        }

        // Write message object to ObtaNix
        private void WriteToObtaNix(ObtaNixBaseMessage data)
        {
            // Serialize messages as JSON strings so that ObtaNix can read them - strings are easier to handle than bytes
            var messageData = JsonConvert.SerializeObject(data);
            var messageBytes = Encoding.UTF8.GetBytes(messageData);

            // The message length, in the bytes of its UTF-8 body
            var messageLengthBytes = messageBytes.Length;

            // Open an output stream to send input to ObtaNix
            var standardOutputStream = Console.OpenStandardOutput();

            // Tell ObtaNix how long the message is
            //
            // ObtaNix will read this as an int32 from stdin
            standardOutputStream.WriteByte((byte)((messageLengthBytes >> 0) & 0xFF));
            // The length is sent lowest byte first. For example, 300 is sent as 0x2C, 0x01, 0x00,
            // 0x00.
            standardOutputStream.WriteByte((byte)((messageLengthBytes >> 8) & 0xFF));
            standardOutputStream.WriteByte((byte)((messageLengthBytes >> 16) & 0xFF));
            standardOutputStream.WriteByte((byte)((messageLengthBytes >> 24) & 0xFF));

            // Send the actual message
            standardOutputStream.Write(messageBytes, 0, messageBytes.Length);
        }

        /// <summary>
        /// Every public field of a subclass becomes a JSON key of the same name, so renaming a
        /// field changes the wire format.
        /// </summary>
        private class ObtaNixBaseMessage
        {
            // Base object
        }

        /// <summary>
        /// Newtonsoft matches property names case-insensitively by default, so "inputAPI" in any
        /// casing fills this field. If the key is absent, the field stays null.
        /// </summary>
        private class ObtaNixReceivedMessage : ObtaNixBaseMessage
        {
            // Deserialized JSON received from ObtaNix
            public string inputAPI;
        }

        private class AlveNixEventMessage : ObtaNixBaseMessage
        {
            /// <summary>
            /// eventName is fixed per class and is how the receiver tells message kinds apart.
            /// </summary>
            public string eventName = "gamepadEvent";
            public string gamepadID;
            public string gamepadName;

            public AlveNixEventMessage(string gamepadID, string gamepadName)
            {
                this.gamepadID = gamepadID;
                this.gamepadName = gamepadName;
            }
        }

        private class ObtaNixKeyEventMessage : ObtaNixBaseMessage
        {
            public string eventName = "keyEvent";
            public string gamepadID;
            public int key;
            public int val;

            public ObtaNixKeyEventMessage(string gamepadID, int key, int val)
            {
                this.gamepadID = gamepadID;
                this.key = key;
                this.val = val;
            }
        }

        private class ObtaNixTriggerEventMessage : ObtaNixBaseMessage
        {
            public string eventName = "triggerEvent";
            public string gamepadID;
            public int trigger;
            public int val;

            public ObtaNixTriggerEventMessage(string gamepadID, int trigger, int val)
            {
                this.gamepadID = gamepadID;
                this.trigger = trigger;
                this.val = val;
            }
        }

        private class ObtaNixStatusMessage : ObtaNixBaseMessage
        {
            public string eventName;
            public string data;

            /// <summary>
            /// With this overload, data stays null and is serialized as "data": null.
            /// </summary>
            public ObtaNixStatusMessage(string eventName)
            {
                this.eventName = eventName;
            }

            public ObtaNixStatusMessage(string eventName, string data)
            {
                this.eventName = eventName;
                this.data = data;
            }
        }
    }
}
