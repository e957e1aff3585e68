// Stand-in for the Unity engine and its Input System package: KeyCode, the keyboard and mouse
// devices, their controls, queued state events (applied at the start of the next frame) and
// Unity.Collections' NativeArray, written for this project; not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312,
        Print = 316, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4,
        JoystickButton5, JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9,
        JoystickButton10, JoystickButton11, JoystickButton12, JoystickButton13, JoystickButton14,
        JoystickButton15, JoystickButton16, JoystickButton17, JoystickButton18, JoystickButton19,
    }
}

namespace Unity.Collections
{
    /// <summary>
    /// Only Temp exists in this stub; Unity's Allocator also has TempJob, Persistent and other
    /// values.
    /// </summary>
    public enum Allocator { Temp }

    internal sealed class NativeLife { public bool disposed; }

    // Memory the caller frees with Dispose (here it only keeps track of that).
    public struct NativeArray<T> : IDisposable where T : struct
    {
        internal NativeLife m_life;
        internal NativeArray(NativeLife life) { m_life = life; }
        /// <summary>
        /// Unlike Unity's NativeArray, this one holds no elements and has no Length or indexer.
        /// Dispose only marks the NativeLife it shares with an InputEventPtr, and a second Dispose
        /// throws.
        /// </summary>
        public void Dispose()
        {
            if (m_life == null || m_life.disposed) throw new ObjectDisposedException("NativeArray", "The NativeArray has been deallocated.");
            m_life.disposed = true;
        }
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus,
        NumpadMinus, NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6,
        Numpad7, Numpad8, Numpad9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    // A device keeps its state as bytes laid out like its state struct; controls read and
    // write their part. The previous frame's state answers wasPressedThisFrame.
    public abstract class InputDevice
    {
        internal byte[] m_current, m_previous;
        internal readonly List<InputControl> m_controls = new List<InputControl>();
        internal readonly List<int> m_accumulate = new List<int>();   // offsets of Vector2 deltas summed per frame
        public string name { get; }
        public IReadOnlyList<InputControl> allControls => m_controls;

        internal InputDevice(string name, int stateSize)
        {
            this.name = name;
            m_current = new byte[stateSize];
            m_previous = new byte[stateSize];
        }
        internal T Add<T>(T control) where T : InputControl
        {
            control.device = this;
            m_controls.Add(control);
            return control;
        }
        internal void BeginFrame()
        {
            Array.Copy(m_current, m_previous, m_current.Length);
            foreach (int off in m_accumulate) Array.Clear(m_current, off, 8);
        }
        // An event carries the whole state; deltas add up over the frame's events.
        internal void Apply(byte[] state)
        {
            var sums = m_accumulate.Select(off => (off, x: BitConverter.ToSingle(m_current, off), y: BitConverter.ToSingle(m_current, off + 4))).ToList();
            Array.Copy(state, m_current, Math.Min(state.Length, m_current.Length));
            foreach (var (off, x, y) in sums)
            {
                BitConverter.TryWriteBytes(new Span<byte>(m_current, off, 4), x + BitConverter.ToSingle(state, off));
                BitConverter.TryWriteBytes(new Span<byte>(m_current, off + 4, 4), y + BitConverter.ToSingle(state, off + 4));
            }
        }
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current => InputSystem.s_keyboard;
        readonly KeyControl[] m_keys;
        public AnyKeyControl anyKey { get; }

        internal Keyboard() : base("Keyboard", 16)   // one bit per Key
        {
            var keys = (Key[])Enum.GetValues(typeof(Key));
            m_keys = new KeyControl[keys.Max(k => (int)k) + 1];
            foreach (var k in keys)
                if (k != Key.None) m_keys[(int)k] = Add(new KeyControl(k));
            anyKey = Add(new AnyKeyControl());
        }

        public KeyControl this[Key key] =>
            (int)key > 0 && (int)key < m_keys.Length ? m_keys[(int)key] : throw new ArgumentOutOfRangeException(nameof(key), $"No key {key} on the keyboard.");

        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl wKey => this[Key.W];
        public KeyControl aKey => this[Key.A];
        public KeyControl sKey => this[Key.S];
        public KeyControl dKey => this[Key.D];
        public KeyControl mKey => this[Key.M];
    }

    public class Mouse : InputDevice
    {
        public static Mouse current => InputSystem.s_mouse;
        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }

        internal Mouse() : base("Mouse", MouseState.Size)
        {
            position = Add(new Vector2Control("position", 0));
            delta = Add(new Vector2Control("delta", 8));
            scroll = Add(new Vector2Control("scroll", 16));
            m_accumulate.Add(8);
            m_accumulate.Add(16);
            leftButton = Add(new ButtonControl("leftButton", 24, (int)MouseButton.Left));
            rightButton = Add(new ButtonControl("rightButton", 24, (int)MouseButton.Right));
            middleButton = Add(new ButtonControl("middleButton", 24, (int)MouseButton.Middle));
        }
    }

    // There is no gamepad here, so current stays null; the type is what code checks against.
    public class Gamepad : InputDevice
    {
        public static Gamepad current => InputSystem.s_gamepad;
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }

        internal Gamepad() : base("Gamepad", 16)
        {
            leftStick = Add(new StickControl("leftStick", 0));
            rightStick = Add(new StickControl("rightStick", 8));
        }
    }

    public class InputSettings
    {
        public enum ScrollDeltaBehavior { UniformAcrossAllPlatforms, KeepPlatformSpecificInputRange }
        public ScrollDeltaBehavior scrollDeltaBehavior { get; } = ScrollDeltaBehavior.KeepPlatformSpecificInputRange;
    }

    public static class InputSystem
    {
        internal static readonly Keyboard s_keyboard = new Keyboard();
        internal static readonly Mouse s_mouse = new Mouse();
        internal static readonly Gamepad s_gamepad = null;
        static readonly object Gate = new object();
        static List<(InputDevice device, byte[] state)> s_queue = new List<(InputDevice, byte[])>();

        public static InputSettings settings { get; } = new InputSettings();

        public static void QueueStateEvent<TState>(InputDevice device, TState state)
            where TState : struct, IInputStateTypeInfo
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            // Only state structs that implement IDeviceState are accepted, and MouseState is the
            // only one in this stub. The Input System takes any state struct whose format the
            // device knows, such as KeyboardState for a keyboard.
            if (!(state is IDeviceState ds) || !ds.Fits(device))
                throw new ArgumentException($"{typeof(TState).Name} is not a state of device '{device.name}'.");
            var bytes = new byte[device.m_current.Length];
            ds.Write(bytes);
            lock (Gate) s_queue.Add((device, bytes));
        }

        // The event's bytes are copied, so the caller may free its memory right after.
        public static void QueueEvent(InputEventPtr eventPtr)
        {
            if (!eventPtr.valid) throw new ArgumentException("The event is not valid (never made, or its memory was freed).");
            lock (Gate) s_queue.Add((eventPtr.m_data.device, (byte[])eventPtr.m_data.state.Clone()));
        }

        // Start of a frame: last frame's state becomes "previous", deltas restart at zero, and the
        // events queued since are applied in order.
        internal static void ApplyQueuedEvents()
        {
            List<(InputDevice device, byte[] state)> events;
            lock (Gate) { events = s_queue; s_queue = new List<(InputDevice, byte[])>(); }
            s_keyboard.BeginFrame();
            s_mouse.BeginFrame();
            foreach (var (device, state) in events) device.Apply(state);
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public abstract class InputControl
    {
        public string name { get; }
        public InputDevice device { get; internal set; }
        public string path => $"/{device?.name}/{name}";
        internal readonly int offset, bit;   // bit < 0: the value is a float (or two) at offset
        internal InputControl(string name, int offset, int bit) { this.name = name; this.offset = offset; this.bit = bit; }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal InputControl(string name, int offset, int bit) : base(name, offset, bit) { }
        public TValue ReadValue() => Read(device.m_current);
        internal TValue ReadPrevious() => Read(device.m_previous);
        internal abstract TValue Read(byte[] state);
        internal abstract void Write(byte[] state, TValue value);

        public void WriteValueIntoEvent(TValue value, InputEventPtr eventPtr)
        {
            if (!eventPtr.valid) throw new ArgumentException("The event is not valid (never made, or its memory was freed).");
            if (eventPtr.m_data.device != device)
                throw new ArgumentException($"Control {path} is not on the event's device '{eventPtr.m_data.device.name}'.");
            Write(eventPtr.m_data.state, value);
        }
    }

    public class AxisControl : InputControl<float>
    {
        internal AxisControl(string name, int offset, int bit) : base(name, offset, bit) { }
        internal override float Read(byte[] s) =>
            bit >= 0 ? ((s[offset] >> bit) & 1) : BitConverter.ToSingle(s, offset);
        internal override void Write(byte[] s, float value)
        {
            if (offset < 0) throw new InvalidOperationException($"{path} is computed from other controls and cannot be written.");
            if (bit < 0) { BitConverter.TryWriteBytes(new Span<byte>(s, offset, 4), value); return; }
            if (value >= 0.5f) s[offset] |= (byte)(1 << bit);
            else s[offset] &= (byte)~(1 << bit);
        }
    }

    public class ButtonControl : AxisControl
    {
        /// <summary>
        /// A fixed constant in this stub. In the Input System, pressPoint is a per-control field
        /// that defaults to -1, which means the settings' default press point (0.5 unless changed)
        /// is used, so changing that setting has no effect here.
        /// </summary>
        public const float pressPoint = 0.5f;
        internal ButtonControl(string name, int offset, int bit) : base(name, offset, bit) { }
        public bool isPressed => ReadValue() >= pressPoint;
        public bool wasPressedThisFrame => isPressed && ReadPrevious() < pressPoint;
        public bool wasReleasedThisFrame => !isPressed && ReadPrevious() >= pressPoint;
    }

    public class KeyControl : ButtonControl
    {
        /// <summary>
        /// The name is the Key name with its first letter lowered, so Key.Digit1 gives "digit1" and
        /// the path "/Keyboard/digit1". The Input System names the digit keys "1" to "0" instead.
        /// </summary>
        internal KeyControl(Key key) : base(char.ToLowerInvariant(key.ToString()[0]) + key.ToString().Substring(1), (int)key / 8, (int)key % 8) { }
    }

    // Pressed while any key is.
    public class AnyKeyControl : ButtonControl
    {
        internal AnyKeyControl() : base("anyKey", -1, -1) { }
        internal override float Read(byte[] s) => s.Any(b => b != 0) ? 1f : 0f;
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2Control(string name, int offset) : base(name, offset, -1) { }
        internal override Vector2 Read(byte[] s) => new Vector2(BitConverter.ToSingle(s, offset), BitConverter.ToSingle(s, offset + 4));
        internal override void Write(byte[] s, Vector2 v)
        {
            BitConverter.TryWriteBytes(new Span<byte>(s, offset, 4), v.x);
            BitConverter.TryWriteBytes(new Span<byte>(s, offset + 4, 4), v.y);
        }
    }

    public class StickControl : Vector2Control
    {
        internal StickControl(string name, int offset) : base(name, offset) { }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public interface IInputStateTypeInfo { }

    // How a state struct lays itself out in its device's state bytes.
    internal interface IDeviceState
    {
        bool Fits(InputDevice device);
        void Write(byte[] state);
    }

    /// <summary>
    /// This stub has no Forward or Back buttons, which the Input System's MouseButton also has.
    /// </summary>
    public enum MouseButton { Left, Right, Middle }

    public struct MouseState : IInputStateTypeInfo, IDeviceState
    {
        /// <summary>
        /// The Input System's MouseState also carries displayIndex and clickCount after the
        /// buttons. This stub's layout ends with the buttons.
        /// </summary>
        internal const int Size = 26;
        public Vector2 position;
        public Vector2 delta;
        public Vector2 scroll;
        public ushort buttons;

        public MouseState WithButton(MouseButton button, bool state = true)
        {
            ushort mask = (ushort)(1 << (int)button);
            buttons = state ? (ushort)(buttons | mask) : (ushort)(buttons & ~mask);
            return this;
        }

        bool IDeviceState.Fits(InputDevice device) => device is Mouse;
        void IDeviceState.Write(byte[] s)
        {
            var span = new Span<byte>(s);
            BitConverter.TryWriteBytes(span.Slice(0, 4), position.x); BitConverter.TryWriteBytes(span.Slice(4, 4), position.y);
            BitConverter.TryWriteBytes(span.Slice(8, 4), delta.x); BitConverter.TryWriteBytes(span.Slice(12, 4), delta.y);
            BitConverter.TryWriteBytes(span.Slice(16, 4), scroll.x); BitConverter.TryWriteBytes(span.Slice(20, 4), scroll.y);
            BitConverter.TryWriteBytes(span.Slice(24, 2), buttons);
        }
    }

    internal sealed class EventData
    {
        public InputDevice device;
        public byte[] state;
        public NativeLife life;
    }

    public struct InputEventPtr
    {
        internal EventData m_data;
        /// <summary>
        /// Here valid also turns false once the memory returned by StateEvent.From is disposed. In
        /// the Input System, valid only checks that the event pointer is not null, so a freed event
        /// still reports valid.
        /// </summary>
        public bool valid => m_data != null && !m_data.life.disposed;
    }

    public static class StateEvent
    {
        // A state event for the device that starts as a copy of its current state (deltas
        // zeroed, as they are per event). The returned memory backs the event; dispose it after
        // queueing.
        public static NativeArray<byte> From(InputDevice device, out InputEventPtr eventPtr, Allocator allocator = Allocator.Temp)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            var state = (byte[])device.m_current.Clone();
            foreach (int off in device.m_accumulate) Array.Clear(state, off, 8);
            var data = new EventData { device = device, state = state, life = new NativeLife() };
            eventPtr = new InputEventPtr { m_data = data };
            return new NativeArray<byte>(data.life);
        }
    }
}
