/*
 * Wraps DirectInput keyboard and mouse access through SlimDX. Both devices are created in
 * nonexclusive background mode, either by InitDevices or lazily on the first state query.
 * GetKeyboardState reads the keyboard, releases keys that were being ignored, and refreshes the
 * static Control, Shift and Space flags. Keys already held when the keyboard device is created are
 * listed in ignore_keys and suppressed until released. This covers Control and Delete through
 * ignore_ctrl and ignore_delete.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using SlimDX.DirectInput;
using VConfig.Data;
using VConfigData.Gui;
using VConfig.Graphics3D;

namespace Calbedex
{
	public class DeviceHandler
	{
		/// <summary>
		/// Created when the class is first used and shared by both devices.
		/// </summary>
		public static DirectInput directinput = new DirectInput();
		protected static Keyboard keyboard_device = null;
		protected static Mouse mouse_device = null;

		public static bool ignore_ctrl = false;
		public static bool ignore_delete = false;
		/// <summary>
		/// Key codes held when the keyboard was created and not yet released.
		/// </summary>
		protected static List<int> ignore_keys = new List<int>();
		protected static KeyboardState state;

		// Make sure reenabling of device doesn't trigger key strokes
		protected static void SetIgnoreStartingKeys()
		{
			ignore_ctrl = false;
			ignore_delete = false;
			// Requires keyboard_device to be set; codes 0 to 254 are cast to Key, and each pressed
			// one is recorded, with Delete and LeftControl also raising their flags.
			KeyboardState state = keyboard_device.GetCurrentState();
			ignore_keys.Clear();
			for (int i = 0; i < 255; i++)
			{
				if (state.IsPressed((Key)i))
				{
					ignore_keys.Add(i);
					if (i == (int)Key.Delete)
						ignore_delete = true;
					if (i == (int)Key.LeftControl)
						ignore_ctrl = true;
				}
			}
		}

		// Check if we should start listening again to certain key-strokes
		protected static void UpdateIgnoreKeys(KeyboardState state)
		{
			// Removes at most one released key per call because removal shifts the list; three
			// keys released together take three calls to clear.
			for (int n = 0; n < ignore_keys.Count; n++)
			{
				if (!state.IsPressed((Key)ignore_keys[n]))
				{
					if (ignore_keys[n] == (int)Key.Delete)
						ignore_delete = false;
					if (ignore_keys[n] == (int)Key.LeftControl)
						ignore_ctrl = false;
					ignore_keys.Remove(ignore_keys[n]);
					break;	// IMPORTANT due to the remove etc.
				}
			}
		}

		public static void InitDevices()
		{
			// Determine whether the system can diagnostic input devices.
			bool kbFound = false;
			bool mdFound = false;
			
			foreach (DeviceInstance device in directinput.GetDevices())
			{
				// mdFound is set by a keyboard-type device and gates creating the keyboard;
				// kbFound is set by a mouse-type device and gates the mouse.
				if (device.Type == SlimDX.DirectInput.DeviceType.Keyboard)
					mdFound = true;

				if (device.Type == SlimDX.DirectInput.DeviceType.Mouse)
					kbFound = true;
			}

			// An existing device is disposed before it is replaced or left null, so calling this
			// again recreates the devices.
			if (keyboard_device != null)
				keyboard_device.Dispose();
			keyboard_device = null;

			if (mdFound)
			{
				keyboard_device = new Keyboard(directinput);
				// Nonexclusive background mode lets input be read while DB.main_control lacks
				// focus, without locking other applications out.
				keyboard_device.SetCooperativeLevel(DB.main_control, CooperativeLevel.Nonexclusive | CooperativeLevel.Background);
				keyboard_device.Acquire();

				// Important: Dont react to keys which is held from start program start
				SetIgnoreStartingKeys();
			}

			if (mouse_device != null)
				mouse_device.Dispose();
			mouse_device = null;
				
			if (kbFound)
				InitMouseDevice();
		}

		/// <summary>
		/// Creates devices lazily and returns an empty state when there is no keyboard. Each call
		/// also releases ignored keys and refreshes the Control, Shift and Space flags. It stamps
		/// last_key_down_time with the application time whether or not a key is down.
		/// </summary>
		public static KeyboardState GetKeyboardState()
		{
			if (keyboard_device == null)
			{
				InitDevices();
				if (keyboard_device == null)
					return new KeyboardState();
			}
			double time = DXUtil.Timer(DirectXTimer.GetApplicationTime);
			state = keyboard_device.GetCurrentState();
			UpdateIgnoreKeys(state);
			last_key_down_time = time;
			control_pressed = IsControlPressed(state);
			shift_pressed = IsShiftPressed(state);
			space_pressed = IsSpacePressed(state);
			return state;
		}

		/// <summary>
		/// Creates only the mouse lazily, re-acquires it before every read in case it was lost, and
		/// returns an empty state when there is no mouse.
		/// </summary>
		public static MouseState GetMouseState()
		{
			if (mouse_device == null)
			{
				InitMouseDevice();
				if (mouse_device == null)
					return new MouseState();
			}
			mouse_device.Acquire();

			MouseState state = mouse_device.GetCurrentState();
			return state;
		}

		// Create only the mouse device, leaving the keyboard device untouched
		private static void InitMouseDevice()
		{
			foreach (DeviceInstance device in directinput.GetDevices())
			{
				if (device.Type == SlimDX.DirectInput.DeviceType.Mouse)
				{
					mouse_device = new Mouse(directinput);
					Control c = DB.Current3dListener as Control;
					if (c != null)
						mouse_device.SetCooperativeLevel(c,  CooperativeLevel.Nonexclusive | CooperativeLevel.Background);
					mouse_device.Acquire();
					return;
				}
			}
		}

		protected static double last_key_down_time = 0.0;

		public static bool shift_pressed = false;
		public static bool control_pressed = false;
		public static bool space_pressed = false;


		/// <summary>
		/// ignore_ctrl is raised only for a LeftControl held at start, but while set it also hides
		/// RightControl.
		/// </summary>
		public static bool IsControlPressed(KeyboardState state)
		{
			return (state.IsPressed(Key.LeftControl) || state.IsPressed(Key.RightControl)) && !ignore_ctrl; 
		}

		/// <summary>
		/// Shift and Space have no start-up ignore flag, so a key held from start counts at once.
		/// </summary>
		public static bool IsShiftPressed(KeyboardState state)
		{
			return state.IsPressed(Key.LeftShift) || state.IsPressed(Key.RightShift);
		}

		public static bool IsSpacePressed(KeyboardState state)
		{
			return state.IsPressed(Key.Space);
		}

	}
}
