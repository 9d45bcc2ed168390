// Stand-in for SlimDX (managed DirectX), which does not run on Linux: SlimDX.DirectInput keyboard and mouse, whose states follow the key and mouse events of the control they are bound to.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace SlimDX.DirectInput
{
	public enum DeviceType { Other = 1, Device = 17, Mouse = 18, Keyboard = 19, Joystick = 20, Gamepad = 21, Driving = 22, Flight = 23, FirstPerson = 24 }
	[Flags]
	public enum CooperativeLevel { Exclusive = 1, Nonexclusive = 2, Foreground = 4, Background = 8, NoWinKey = 16 }

	public enum Key
	{
		D0, D1, D2, D3, D4, D5, D6, D7, D8, D9, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
		AbntC1, AbntC2, Apostrophe, Applications, AT, AX, Backspace, Backslash, Calculator, CapsLock, Colon, Comma, Convert, Delete, DownArrow, End, Equals, Escape,
		F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15, Grave, Home, Insert, Kana, Kanji, LeftBracket, LeftControl, LeftArrow, LeftAlt, LeftShift,
		LeftWindowsKey, Mail, MediaSelect, MediaStop, Minus, Mute, MyComputer, NextTrack, NoConvert, NumberLock,
		NumberPad0, NumberPad1, NumberPad2, NumberPad3, NumberPad4, NumberPad5, NumberPad6, NumberPad7, NumberPad8, NumberPad9,
		NumberPadComma, NumberPadEnter, NumberPadEquals, NumberPadMinus, NumberPadPeriod, NumberPadPlus, NumberPadSlash, NumberPadStar, Oem102, PageDown, PageUp,
		Pause, Period, PlayPause, Power, PreviousTrack, RightBracket, RightControl, Return, RightArrow, RightAlt, RightShift, RightWindowsKey, ScrollLock, Semicolon,
		Slash, Sleep, Space, Stop, PrintScreen, Tab, Underline, Unlabeled, UpArrow, VolumeDown, VolumeUp, Wake, WebBack, WebFavorites, WebForward, WebHome,
		WebRefresh, WebSearch, WebStop, Yen, Unknown
	}

	public class DirectInputException : SlimDXException
	{
		public DirectInputException(string message) : base(message) { }
	}

	public class DeviceInstance
	{
		internal DeviceInstance(DeviceType type) { Type = type; }
		public DeviceType Type { get; }
	}

	public class DirectInput : ComObject
	{
		public IList<DeviceInstance> GetDevices() { return new[] { new DeviceInstance(DeviceType.Keyboard), new DeviceInstance(DeviceType.Mouse) }; }
	}

	public class KeyboardState
	{
		readonly HashSet<Key> pressed;
		public KeyboardState() { pressed = new HashSet<Key>(); }
		internal KeyboardState(IEnumerable<Key> keys) { pressed = new HashSet<Key>(keys); }
		public bool IsPressed(Key key) { return pressed.Contains(key); }
	}

	public class MouseState
	{
		readonly bool[] buttons = new bool[8];
		public MouseState() { }
		internal MouseState(int x, int y, int z, bool[] buttons) { X = x; Y = y; Z = z; Array.Copy(buttons, this.buttons, 8); }
		public int X { get; }
		public int Y { get; }
		public int Z { get; }
		public bool IsPressed(int button) { return buttons[button]; }
	}

	// An input device bound to a control by SetCooperativeLevel; it reads its state once acquired.
	public abstract class InputDevice : ComObject
	{
		protected Control control;
		protected InputDevice(DirectInput directInput) { if (directInput == null) throw new ArgumentNullException("directInput"); }
		public bool Acquired { get; private set; }
		public Result SetCooperativeLevel(Control control, CooperativeLevel flags)
		{
			if (this.control != null) Unhook(this.control);
			this.control = control;
			if (control != null) Hook(control);
			return new Result(0);
		}
		public Result Acquire() { Acquired = true; return new Result(0); }
		protected void CheckAcquired() { if (!Acquired || Disposed) throw new DirectInputException("DIERR_NOTACQUIRED: the device is not acquired."); }
		protected abstract void Hook(Control c);
		protected abstract void Unhook(Control c);
	}

	public class Keyboard : InputDevice
	{
		static readonly Dictionary<Keys, Key> names = new Dictionary<Keys, Key>
		{
			{ Keys.ShiftKey, Key.LeftShift }, { Keys.LShiftKey, Key.LeftShift }, { Keys.RShiftKey, Key.RightShift },
			{ Keys.ControlKey, Key.LeftControl }, { Keys.LControlKey, Key.LeftControl }, { Keys.RControlKey, Key.RightControl },
			{ Keys.Menu, Key.LeftAlt }, { Keys.LMenu, Key.LeftAlt }, { Keys.RMenu, Key.RightAlt }, { Keys.Back, Key.Backspace },
			{ Keys.Left, Key.LeftArrow }, { Keys.Right, Key.RightArrow }, { Keys.Up, Key.UpArrow }, { Keys.Down, Key.DownArrow },
			{ Keys.PageUp, Key.PageUp }, { Keys.PageDown, Key.PageDown }, { Keys.Enter, Key.Return }, { Keys.Capital, Key.CapsLock }
		};
		readonly HashSet<Key> pressed = new HashSet<Key>();
		public Keyboard(DirectInput directInput) : base(directInput) { }

		static Key? Map(Keys k)
		{
			if (names.TryGetValue(k, out Key key)) return key;
			string n = k.ToString().Replace("NumPad", "NumberPad");
			return Enum.TryParse(n, out key) ? key : (Key?)null;
		}
		void Down(object s, KeyEventArgs e) { Key? k = Map(e.KeyCode); if (k != null) lock (pressed) pressed.Add(k.Value); }
		void Up(object s, KeyEventArgs e) { Key? k = Map(e.KeyCode); if (k != null) lock (pressed) pressed.Remove(k.Value); }
		void Lost(object s, EventArgs e) { lock (pressed) pressed.Clear(); }
		protected override void Hook(Control c) { c.KeyDown += Down; c.KeyUp += Up; c.LostFocus += Lost; }
		protected override void Unhook(Control c) { c.KeyDown -= Down; c.KeyUp -= Up; c.LostFocus -= Lost; }

		public KeyboardState GetCurrentState()
		{
			CheckAcquired();
			lock (pressed) return new KeyboardState(pressed);
		}
	}

	// X, Y and Z (the wheel) are the movement since the state was last read, as DirectInput's relative axes.
	public class Mouse : InputDevice
	{
		readonly bool[] buttons = new bool[8];
		System.Drawing.Point? last;
		int dx, dy, dz;
		public Mouse(DirectInput directInput) : base(directInput) { }

		static int Button(MouseButtons b) { return b == MouseButtons.Left ? 0 : b == MouseButtons.Right ? 1 : b == MouseButtons.Middle ? 2 : b == MouseButtons.XButton1 ? 3 : 4; }
		void Move(object s, MouseEventArgs e)
		{
			lock (buttons)
			{
				if (last != null) { dx += e.X - last.Value.X; dy += e.Y - last.Value.Y; }
				last = e.Location;
			}
		}
		void Down(object s, MouseEventArgs e) { lock (buttons) buttons[Button(e.Button)] = true; }
		void Up(object s, MouseEventArgs e) { lock (buttons) buttons[Button(e.Button)] = false; }
		void Wheel(object s, MouseEventArgs e) { lock (buttons) dz += e.Delta; }
		protected override void Hook(Control c) { c.MouseMove += Move; c.MouseDown += Down; c.MouseUp += Up; c.MouseWheel += Wheel; }
		protected override void Unhook(Control c) { c.MouseMove -= Move; c.MouseDown -= Down; c.MouseUp -= Up; c.MouseWheel -= Wheel; }

		public MouseState GetCurrentState()
		{
			CheckAcquired();
			lock (buttons)
			{
				var state = new MouseState(dx, dy, dz, buttons);
				dx = dy = dz = 0;
				return state;
			}
		}
	}
}
