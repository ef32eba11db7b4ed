using System.Runtime.InteropServices;
using Fernwartung.Core;

namespace Fernwartung.SupportApp;

/// <summary>
/// Applies the technician's control commands through user32 SendInput. Every key and mouse button it
/// presses is remembered, so DisableAndReleaseAll and ReleaseAllCommand can let go of them.
/// </summary>
internal sealed class NativeInputController
{
    private const uint InputMouse = 0;
    private const uint InputKeyboard = 1;
    private const uint MouseMove = 0x0001;
    private const uint MouseWheel = 0x0800;
    private const uint MouseVirtualDesk = 0x4000;
    private const uint MouseAbsolute = 0x8000;
    private const uint KeyExtended = 0x0001;
    private const uint KeyUp = 0x0002;
    private const uint KeyScanCode = 0x0008;
    private const int VirtualScreenLeft = 76;
    private const int VirtualScreenTop = 77;
    private const int VirtualScreenWidth = 78;
    private const int VirtualScreenHeight = 79;
    private static readonly IntPtr PerMonitorAwareV2 = new(-4);

    /// <summary>Down and up flags of each mouse button.</summary>
    private static readonly Dictionary<string, (uint Down, uint Up)> MouseButtonFlags = new(StringComparer.Ordinal)
    {
        ["left"] = (0x0002, 0x0004),
        ["right"] = (0x0008, 0x0010),
        ["middle"] = (0x0020, 0x0040)
    };

    /// <summary>KeyboardEvent.code to set-1 scan code; 0xE0xx marks an extended key.</summary>
    private static readonly Dictionary<string, ushort> ScanCodes = BuildScanCodes();

    private readonly object _sync = new();
    private readonly HashSet<string> _heldKeys = new(StringComparer.Ordinal);
    private readonly HashSet<string> _heldButtons = new(StringComparer.Ordinal);
    private ScreenDisplayTarget? _target;
    private bool _enabled;

    public void SetTargetDisplay(ScreenDisplayTarget display)
    {
        lock (_sync)
        {
            _target = display;
        }
    }

    public void Enable()
    {
        lock (_sync)
        {
            _enabled = true;
        }
    }

    public void DisableAndReleaseAll()
    {
        lock (_sync)
        {
            _enabled = false;
            ReleaseAllUnsafe();
        }
    }

    /// <summary>False while disabled or when the command cannot be mapped.</summary>
    public bool TryApply(ControlCommand command)
    {
        lock (_sync)
        {
            if (!_enabled)
            {
                return false;
            }
            switch (command)
            {
                case MouseMoveCommand move when _target is not null:
                    return MoveUnsafe(_target, move.X, move.Y);
                case MouseButtonCommand button when MouseButtonFlags.TryGetValue(button.Button, out var flags):
                    if (button.IsDown)
                    {
                        _heldButtons.Add(button.Button);
                    }
                    else
                    {
                        _heldButtons.Remove(button.Button);
                    }
                    return SendMouse(0, 0, 0, button.IsDown ? flags.Down : flags.Up);
                case MouseWheelCommand wheel:
                    // A browser's positive deltaY scrolls down; a positive Windows wheel delta scrolls up.
                    return SendMouse(0, 0, unchecked((uint)-wheel.DeltaY), MouseWheel);
                case KeyCommand key when ScanCodes.TryGetValue(key.Code, out var scanCode):
                    // A repeat is sent as a further key down, but only while the key is still held.
                    if (key.IsDown && key.Repeat && !_heldKeys.Contains(key.Code))
                    {
                        return false;
                    }
                    if (key.IsDown)
                    {
                        _heldKeys.Add(key.Code);
                    }
                    else
                    {
                        _heldKeys.Remove(key.Code);
                    }
                    return SendKey(scanCode, key.IsDown);
                case ReleaseAllCommand:
                    ReleaseAllUnsafe();
                    return true;
                default:
                    return false;
            }
        }
    }

    private void ReleaseAllUnsafe()
    {
        foreach (var code in _heldKeys)
        {
            SendKey(ScanCodes[code], isDown: false);
        }
        foreach (var button in _heldButtons)
        {
            SendMouse(0, 0, 0, MouseButtonFlags[button].Up);
        }
        _heldKeys.Clear();
        _heldButtons.Clear();
    }

    /// <summary>Maps 0..1 on the target display to the absolute 0..65535 range of the virtual desktop.</summary>
    private static bool MoveUnsafe(ScreenDisplayTarget target, double x, double y)
    {
        var previousContext = NativeMethods.SetThreadDpiAwarenessContext(PerMonitorAwareV2);
        try
        {
            var left = NativeMethods.GetSystemMetrics(VirtualScreenLeft);
            var top = NativeMethods.GetSystemMetrics(VirtualScreenTop);
            var width = Math.Max(2, NativeMethods.GetSystemMetrics(VirtualScreenWidth));
            var height = Math.Max(2, NativeMethods.GetSystemMetrics(VirtualScreenHeight));
            var pixelX = target.Left + x * (target.Width - 1);
            var pixelY = target.Top + y * (target.Height - 1);
            return SendMouse((int)Math.Round((pixelX - left) * 65535.0 / (width - 1)),
                (int)Math.Round((pixelY - top) * 65535.0 / (height - 1)), 0,
                MouseMove | MouseAbsolute | MouseVirtualDesk);
        }
        finally
        {
            NativeMethods.SetThreadDpiAwarenessContext(previousContext);
        }
    }

    private static bool SendMouse(int x, int y, uint data, uint flags)
    {
        var input = new Input
        {
            Type = InputMouse,
            Data = new InputUnion { Mouse = new MouseInput { X = x, Y = y, Data = data, Flags = flags } }
        };
        return NativeMethods.SendInput(1, [input], Marshal.SizeOf<Input>()) == 1;
    }

    private static bool SendKey(ushort scanCode, bool isDown)
    {
        var flags = KeyScanCode | (isDown ? 0 : KeyUp) | ((scanCode & 0xE000) == 0xE000 ? KeyExtended : 0);
        var input = new Input
        {
            Type = InputKeyboard,
            Data = new InputUnion { Keyboard = new KeyboardInput { ScanCode = (ushort)(scanCode & 0xFF), Flags = flags } }
        };
        return NativeMethods.SendInput(1, [input], Marshal.SizeOf<Input>()) == 1;
    }

    private static Dictionary<string, ushort> BuildScanCodes()
    {
        var codes = new Dictionary<string, ushort>(StringComparer.Ordinal);
        foreach (var (letters, first) in new[] { ("QWERTYUIOP", 0x10), ("ASDFGHJKL", 0x1E), ("ZXCVBNM", 0x2C) })
        {
            for (var index = 0; index < letters.Length; index++)
            {
                codes["Key" + letters[index]] = (ushort)(first + index);
            }
        }
        for (var digit = 1; digit <= 9; digit++)
        {
            codes["Digit" + digit] = (ushort)(0x01 + digit);
        }
        for (var function = 1; function <= 10; function++)
        {
            codes["F" + function] = (ushort)(0x3A + function);
        }
        foreach (var (code, scanCode) in new (string, ushort)[]
                 {
                     ("Digit0", 0x0B), ("F11", 0x57), ("F12", 0x58), ("Escape", 0x01), ("Minus", 0x0C),
                     ("Equal", 0x0D), ("Backspace", 0x0E), ("Tab", 0x0F), ("BracketLeft", 0x1A),
                     ("BracketRight", 0x1B), ("Enter", 0x1C), ("ControlLeft", 0x1D), ("Semicolon", 0x27),
                     ("Quote", 0x28), ("Backquote", 0x29), ("ShiftLeft", 0x2A), ("Backslash", 0x2B),
                     ("Comma", 0x33), ("Period", 0x34), ("Slash", 0x35), ("ShiftRight", 0x36),
                     ("NumpadMultiply", 0x37), ("AltLeft", 0x38), ("Space", 0x39), ("CapsLock", 0x3A),
                     ("NumLock", 0x45), ("ScrollLock", 0x46), ("Numpad7", 0x47), ("Numpad8", 0x48),
                     ("Numpad9", 0x49), ("NumpadSubtract", 0x4A), ("Numpad4", 0x4B), ("Numpad5", 0x4C),
                     ("Numpad6", 0x4D), ("NumpadAdd", 0x4E), ("Numpad1", 0x4F), ("Numpad2", 0x50),
                     ("Numpad3", 0x51), ("Numpad0", 0x52), ("NumpadDecimal", 0x53), ("IntlBackslash", 0x56),
                     ("NumpadEnter", 0xE01C), ("ControlRight", 0xE01D), ("NumpadDivide", 0xE035),
                     ("PrintScreen", 0xE037), ("AltRight", 0xE038), ("Home", 0xE047), ("ArrowUp", 0xE048),
                     ("PageUp", 0xE049), ("ArrowLeft", 0xE04B), ("ArrowRight", 0xE04D), ("End", 0xE04F),
                     ("ArrowDown", 0xE050), ("PageDown", 0xE051), ("Insert", 0xE052), ("Delete", 0xE053),
                     ("MetaLeft", 0xE05B), ("MetaRight", 0xE05C), ("ContextMenu", 0xE05D)
                 })
        {
            codes[code] = scanCode;
        }
        return codes;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputUnion Data;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int X;
        public int Y;
        public uint Data;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    private static class NativeMethods
    {
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern uint SendInput(uint count, Input[] inputs, int size);

        [DllImport("user32.dll")]
        internal static extern int GetSystemMetrics(int index);

        [DllImport("user32.dll")]
        internal static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);
    }
}
