using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Runtime.InteropServices;

namespace TALBEREL.Joystick
{
    /// <summary>
    /// This Joystick class uses the Windows joystick api's to help detect joystick activity on the computer. This allows you to control items within your 
    /// visual studio project that are attached to a Joystick device instead of using the keyboard or other common device inputs.
    /// <br />
    /// <b>Please Note</b>: It is always a good idea to check the CPU usage during testing with any control device as if the Joystick class is called too
    /// often, it could cause instablity and take up much more of your CPU usage. This ultimately could cause parts of the robot, like streaming to 
    /// become unstable.
    /// <br />
    /// <b>Please Note</b>: If your Joystick has a ForceFeed back and this is turned off/on. The device will display a windows device turned off/on
    /// balloon in the lower right icon tray. This is normal.
    /// </summary>
    public class Joystick
    {
        /// <summary>
        /// Handlers take no arguments; read the new values through ButtonPressed, the
        /// Axis...StateChanged methods and the GetAxis properties.
        /// </summary>
        public delegate void OnJoystickMoveHandler();
        /// <summary>
        /// Raised on the timer's thread pool thread, not on the thread that created this object.
        /// </summary>
        public event OnJoystickMoveHandler OnControllerAction;

        private JoystickDevice JoyDevice;
        /// <summary>
        /// Used only to log errors raised inside the event watcher.
        /// </summary>
        private TALBEREL _talberel;
        /// <summary>
        /// Checked in the timer callback's finally block; the timer is restarted only while this is
        /// true.
        /// </summary>
        private bool IsEventRunning = false;
        /// <summary>
        /// BeforeState holds the latest poll and AfterState the poll before it, despite the names.
        /// </summary>
        private JoystickState BeforeState = new JoystickState(), AfterState = new JoystickState();
        /// <summary>
        /// Single-shot by usage: the callback stops it on entry and restarts it when done, so polls
        /// never overlap.
        /// </summary>
        System.Timers.Timer tmrEventWatcher = new System.Timers.Timer();
        /// <summary>
        /// This Joystick class uses the Windows joystick api's to help detect joystick activity on the computer. This allows you to control items within your 
        /// visual studio project that are attached to a Joystick device instead of using the keyboard or other common device inputs.
        /// <br />
        /// <b>Please Note</b>: It is always a good idea to check the CPU usage during testing with any control device as if the Joystick class is called too
        /// often, it could cause instablity and take up much more of your CPU usage. This ultimately could cause parts of the robot, like streaming to 
        /// become unstable.
        /// <br />
        /// <b>Please Note</b>: If your Joystick has a ForceFeed back and this is turned off/on. The device will display a windows device turned off/on
        /// balloon in the lower right icon tray. This is normal.
        /// </summary>
        public Joystick(JoystickDevice joystickDevice, TALBEREL talberel)
        {
            // Any failure here, including an unknown device ID, is thrown to the caller.
            this._talberel = talberel;
            DeviceInfo info = new DeviceInfo();
            // A non-zero result means the driver could not describe this device ID.
            int result = Unsafe.joyGetDevCaps(joystickDevice.ID, info, Marshal.SizeOf(info));
            if (result != 0)
            {
                throw new Exception(TALBEREL.JoystickRes.JoystickError);
            }
            JoyDevice = new JoystickDevice(joystickDevice.ID, info);
            // Primes BeforeState. The clone that follows makes both states equal, so the first
            // comparison reports no change.
            RefreshState();
            AfterState = (JoystickState)BeforeState.Clone();
            tmrEventWatcher.Elapsed += new ElapsedEventHandler(tmrGameMouseControl_Elapsed);
            // The default poll period is 100 ms.
            tmrEventWatcher.Interval = 100;
        }
        /// <summary>
        /// Returns the JoystickDevice object for the current selected joystick.
        /// </summary>
        public JoystickDevice GetJoystickDevice
        {
            get { return JoyDevice; }
        }
        /// <summary>
        /// Indexed by the device's axis count (0 to 5) to choose the flags passed to joyGetPosEx.
        /// </summary>
        private static readonly Byte[] pov = new Byte[] { 0xC0, 0xC1, 0xC3, 0xC7, 0xCF, 0xDF };

        /// <summary>
        /// Returns an array of Joystick devices currently attached to the computer.
        /// </summary>
        public static JoystickDevice[] GetAvailableDevices()
        {
            // Unplugged IDs are skipped, so the position in the returned array need not equal the
            // device ID.
            List<JoystickDevice> joystickDevices = new List<JoystickDevice>();

            int infoSize = Marshal.SizeOf(typeof(DeviceInfo));

            // This is the number of IDs the driver supports, not the number of attached devices.
            int count = Unsafe.joyGetNumDevs();
            DeviceInfo info;
            for (int i = 0; i < count; ++i)
            {
                info = new DeviceInfo();
                // Zero means success. Any other result leaves that ID out of the list.
                if (Unsafe.joyGetDevCaps(i, info, infoSize) == 0)
                    joystickDevices.Add(new JoystickDevice(i, info));
            }
            return joystickDevices.ToArray();
        }

        /// <summary>
        /// Returns the current status of the joystick.
        /// </summary>
        public JoystickStatus GetCurrentStatus()
        {
            JoystickData data = new JoystickData();
            // The API reads Size to know which structure layout it is filling.
            data.Size = Marshal.SizeOf(data);
            // Devices reporting more than 5 axes request every flag (0xFF). Others use the pov
            // entry for their axis count.
            data.Flags = (JoyFlag)(JoyDevice._DeviceInfo.Axes > 5 ? 0xFF : pov[JoyDevice._DeviceInfo.Axes]);

            // Throws when the device is unplugged or the ID is invalid. The event watcher catches
            // this and stops itself.
            if (Unsafe.joyGetPosEx(JoyDevice.ID, data) != 0)
                throw new Exception(TALBEREL.JoystickRes.JoystickError);

            return new JoystickStatus(data, JoyDevice._DeviceInfo);
        }

        /// <summary>
        /// Refreshes the Joystick states.
        /// This allows you to check the current state for things like Buttons being pressed on the Joystick.
        /// Use methods like ButtonPressed(0) to get the state of the joystick.
        /// This will save the previous states for ex: ButtonStateChanged(0) which allows you to check if the button state has changed.
        /// This allows you to customize and only perform an action once when the button is pressed for example.
        /// </summary>
        public void RefreshState()
        {
            // Must run before the new poll so the previous values survive. The shallow clone is
            // enough because Buttons is replaced with a new array below, never changed in place.
            AfterState = (JoystickState)BeforeState.Clone();
            var state = GetCurrentStatus();

            List<bool> buttonStates = new List<bool>();
            // Records one entry per ButtonEnum value in enum order, so button indices follow that
            // order rather than the device's button count.
            foreach(ButtonEnum button in Enum.GetValues(typeof(ButtonEnum)))
            {
                buttonStates.Add(state.IsButtonPressed(button));
            }

            BeforeState.Buttons = buttonStates.ToArray();
            BeforeState.PointOfView = state.PointOfView;
            // Rz takes RAxis, which is read from the Rz field of the raw data.
            BeforeState.Rz = state.RAxis;
            BeforeState.X = state.XAxis;
            BeforeState.Y = state.YAxis;
            BeforeState.Z = state.ZAxis;
            BeforeState.U = state.UAxis;
            BeforeState.V = state.VAxis;
        }

        /// <summary>
        /// Destroy's the Joystick class and stops the event watcher.
        /// </summary>
        public void Dispose()
        {
            // Clearing the flag first keeps a tick in progress from restarting the timer after it
            // is disposed.
            IsEventRunning = false;
            tmrEventWatcher.Stop();
            tmrEventWatcher.Dispose();
        }

        void tmrGameMouseControl_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Stops the timer while polling, so a slow poll or a slow handler cannot start a
            // second tick.
            tmrEventWatcher.Stop(); 
            try
            {
                // With no subscriber the state is not refreshed. The finally block still restarts
                // the timer.
                var handler = this.OnControllerAction;
                if (handler == null) return;
                bool isFound = false;

                RefreshState();

                // Any single changed button is enough; the axes are checked after this loop
                // regardless.
                for (int i = 0; i < Enum.GetValues(typeof(ButtonEnum)).Length; i++)
                {
                    if (this.ButtonStateChanged(i))
                    {
                        isFound = true;
                        break;
                    }                   
                }
                // Axes are compared for exact float equality, so any jitter in the raw reading
                // counts as a change.
                if (this.AxisXStateChanged() || this.AxisYStateChanged()) isFound = true;
                if (this.AxisZStateChanged() || this.AxisRzStateChanged()) isFound = true;
                if (this.AxisUStateChanged() || this.AxisVStateChanged()) isFound = true;

                // The handler runs inside the try. An exception it throws is logged and stops the
                // watcher.
                if (isFound) handler();
            }
            catch(Exception er)
            {
                _talberel.Log(false, "Error when using joystick event watcher ", er);
                // Clears IsEventRunning so that the finally block does not restart the timer.
                StopEventWatcher();
                return;
            }
            finally
            {
                // Runs on every exit path, including the early return when there is no subscriber.
                if (IsEventRunning) tmrEventWatcher.Start();
            }
        }

        /// <summary>
        /// Determine the Joystick event watcher resolution. By default, the Joystick event watcher polls for joystick changes every 100 milliseconds.
        /// If you would like to change this on slower computers or networks then you may choose to increase the polling resoultion by setting this value to a number larger then 100.
        /// A value lower then 100 might cause the joystick events to slow your computer, causing it to run slower or take up more resources.
        /// </summary>
        public int EventWatcherResolution
        {
            get { return (int)tmrEventWatcher.Interval; }
            set
            {
                // Values below 50 ms are raised to 50. For example, 20 becomes 50.
                if (value < 50) value = 50;
                tmrEventWatcher.Interval = value;
            }
        }

        /// <summary>
        /// Starts the Joystick OnControllerAction event. This event fires when any button or axis's have changed state.
        /// </summary>
        public void StartEventWatcher()
        {
            try
            {
                // Refreshes first so that the first tick compares against current values instead
                // of stale ones. If this throws, the exception is swallowed and the watcher does
                // not start.
                this.RefreshState();
                IsEventRunning = true;
                tmrEventWatcher.Start();
            }
            catch { }
        }

        /// <summary>
        /// Stops the Joystick OnControllerAction event.
        /// </summary>
        public void StopEventWatcher()
        {
            tmrEventWatcher.Stop();
            IsEventRunning = false;
        }

        /// <summary>
        /// Returns if the Joystick event watcher is currently running.
        /// </summary>
        public bool IsEventWatcherRunning
        {
            get
            {
                return IsEventRunning;
            }
        }

        /// <summary>
        /// Returns if the button at the passed index number is pressed
        /// </summary>
        /// <param name="index">Button index number</param>
        public bool ButtonPressed(int index)
        {
            // The index follows ButtonEnum order. An index past the array end throws
            // IndexOutOfRangeException.
            return this.BeforeState.Buttons[index];
        }

        /// <summary>
        /// Returns if the button at the passed index has changed state since the previous refresh
        /// </summary>
        /// <param name="index">Button index number</param>
        public bool ButtonStateChanged(int index)
        {
            // Compares the last two polls, so this is true for exactly one refresh after a press
            // or release.
            return !(this.BeforeState.Buttons[index] == this.AfterState.Buttons[index]);
        }

        /// <summary>
        /// Returns if the joystick X Axis is current moving
        /// </summary>
        public bool AxisXStateChanged()
        {
            // True when X differs between the last two refreshes, not when the stick is off
            // centre.
            return !(this.BeforeState.X == this.AfterState.X);
        }

        /// <summary>
        /// Returns the current joystick X Axis value
        /// </summary>
        public float GetAxisX
        {
            get
            {
                // Scaled to the range -1 to 1, and 0 when the device does not report X.
                return this.BeforeState.X;
            }
        }

        /// <summary>
        /// Returns if the joystick Y Axis is current moving
        /// </summary>
        public bool AxisYStateChanged()
        {
            return !(this.BeforeState.Y == this.AfterState.Y);
        }

        /// <summary>
        /// Returns the current joystick Y Axis value
        /// </summary>
        public float GetAxisY
        {
            get
            {
                return this.BeforeState.Y;
            }
        }

        /// <summary>
        /// Returns if the joystick Z Axis is current moving
        /// </summary>
        public bool AxisZStateChanged()
        {
            return !(this.BeforeState.Z == this.AfterState.Z);
        }

        /// <summary>
        /// Returns the current joystick Z Axis value
        /// </summary>
        public float GetAxisZ
        {
            get
            {
                return this.BeforeState.Z;
            }
        }

        /// <summary>
        /// Returns if the joystick Rz Axis is current moving
        /// </summary>
        public bool AxisRzStateChanged()
        {
            return !(this.BeforeState.Rz == this.AfterState.Rz);
        }

        /// <summary>
        /// Returns the current joystick Rz Axis value
        /// </summary>
        public float GetAxisRz
        {
            get
            {
                return this.BeforeState.Rz;
            }
        }

        /// <summary>
        /// Returns if the joystick U Axis is current moving
        /// </summary>
        public bool AxisUStateChanged()
        {
            return !(this.BeforeState.U == this.AfterState.U);
        }

        /// <summary>
        /// Returns the current joystick U Axis value
        /// </summary>
        public float GetAxisU
        {
            get
            {
                return this.BeforeState.U;
            }
        }

        /// <summary>
        /// Returns if the joystick V Axis is current moving
        /// </summary>
        public bool AxisVStateChanged()
        {
            return !(this.BeforeState.V == this.AfterState.V);
        }

        /// <summary>
        /// Returns the current joystick V Axis value
        /// </summary>
        public float GetAxisV
        {
            get
            {
                return this.BeforeState.V;
            }
        }     
    }

    /// <summary>
    /// Describes a joystick device attached to the computer
    /// </summary>
    public class JoystickDevice
    {
        /// <summary>
        /// This is the index used with the winmm joystick calls.
        /// </summary>
        public readonly int ID;
        internal readonly DeviceInfo _DeviceInfo;
        internal JoystickDevice(int id, DeviceInfo info)
        {
            this.ID = id;
            this._DeviceInfo = info;
        }

        public string Name
        {
            get
            {
                return _DeviceInfo.Name;
            }
        }

        public override string ToString()
        {
            return _DeviceInfo.Name;
        }

        public int Axes
        {
            get
            {
                return _DeviceInfo.Axes;
            }
        }

        public int Buttons
        {
            get
            {
                return _DeviceInfo.Buttons;
            }
        }
    }

    /// <summary>
    /// A struct, so assigning or cloning it copies the axis values. The Buttons array is shared by
    /// reference.
    /// </summary>
    public struct JoystickState : ICloneable
    {
        public bool[] Buttons;
        public float PointOfView;

        public object Clone()
        {
            // A shallow copy: the clone shares the same Buttons array until that field is
            // reassigned.
            return this.MemberwiseClone();
        }

        public float Rz { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public float U { get; set; }
        public float V { get; set; }
    }

    public class JoystickStatus
    {
        private JoystickData _Data;
        private DeviceInfo _DeviceInfo;
        internal JoystickStatus(JoystickData data, DeviceInfo info)
        {
            _Data = data;
            _DeviceInfo = info;
        }

        public float XAxis
        {
            get
            {
                // Maps the raw range to -1 to 1. With min 0 and range 65535, a raw value of 0
                // gives -1, 65535 gives 1, and 32768 gives about 0.00002. An axis that is not
                // flagged reads as 0.
                if ((_Data.Flags & JoyFlag.UseX) != 0)
                    return ((float)(_Data.X - _DeviceInfo.AxisMinX) / (float)_DeviceInfo.AxisXRange) * 2F - 1F;
                else
                    return 0;
            }
        }

        public float YAxis
        {
            get
            {
                if ((_Data.Flags & JoyFlag.UseY) != 0)
                    return ((float)(_Data.Y - _DeviceInfo.AxisMinY) / (float)_DeviceInfo.AxisYRange) * 2F - 1F;
                else
                    return 0;
            }
        }

        public float ZAxis
        {
            get
            {
                if ((_Data.Flags & JoyFlag.UseZ) != 0)
                    return ((float)(_Data.Z - _DeviceInfo.AxisMinZ) / (float)_DeviceInfo.AxisZRange) * 2F - 1F;
                else
                    return 0;
            }
        }

        public float RAxis
        {
            get
            {
                if ((_Data.Flags & JoyFlag.UseRz) != 0)
                    return ((float)(_Data.Rz - _DeviceInfo.AxisMinR) / (float)_DeviceInfo.AxisRRange) * 2F - 1F;
                else
                    return 0;
            }
        }

        public float UAxis
        {
            get
            {
                if ((_Data.Flags & JoyFlag.UseU) != 0)
                    return ((float)(_Data.U - _DeviceInfo.AxisMinU) / (float)_DeviceInfo.AxisURange) * 2F - 1F;
                else
                    return 0;
            }
        }

        public float VAxis
        {
            get
            {
                if ((_Data.Flags & JoyFlag.UseV) != 0)
                    return ((float)(_Data.V - _DeviceInfo.AxisMinV) / (float)_DeviceInfo.AxisVRange) * 2F - 1F;
                else
                    return 0;
            }
        }

        public ButtonEnum Buttons
        {
            get
            {
                // The raw button bitmask is cast directly, so several flags may be set at once.
                return (ButtonEnum)_Data.Buttons;
            }
        }

        public float PointOfView
        {
            get
            {
                // The raw POV is in hundredths of a degree, so 9000 becomes 90. Any value above
                // 35900 returns -1.
                if (_Data.POV <= 35900)
                    return (_Data.POV / 100f);
                else
                    return -1;
            }
        }

        public bool IsButtonPressed(ButtonEnum button)
        {
            // Tests only the bits of the given ButtonEnum value against the raw button mask.
            return (_Data.Buttons & (int)button) != 0;
        }
    }
}
