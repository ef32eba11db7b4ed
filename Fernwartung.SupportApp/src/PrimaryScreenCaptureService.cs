using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Fernwartung.SupportApp;

/// <summary>
/// Captures the selected monitor with GDI on a background loop, scales it down to the maximum
/// payload size and raises each frame as JPEG. Monitors are read in physical pixels, so capture and
/// input agree on coordinates whatever the display scaling.
/// </summary>
internal sealed class PrimaryScreenCaptureService
{
    private static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(66);
    private static readonly IntPtr PerMonitorAwareV2 = new(-4);
    private const uint SourceCopy = 0x00CC0020;
    private const uint CaptureBlt = 0x40000000;
    private const uint MonitorInfoPrimary = 1;

    private readonly int _maximumPayloadWidth;
    private readonly int _maximumPayloadHeight;
    private readonly object _sync = new();
    private ScreenDisplayTarget _selectedDisplay;
    private CancellationTokenSource? _loopCancellation;
    private Task? _loop;

    public PrimaryScreenCaptureService(int maximumPayloadWidth, int maximumPayloadHeight)
    {
        _maximumPayloadWidth = maximumPayloadWidth;
        _maximumPayloadHeight = maximumPayloadHeight;
        _selectedDisplay = GetDisplays()[0];
    }

    public event EventHandler<CapturedScreenFrame>? FrameCaptured;

    /// <summary>Raised once with a German message when capturing fails; the loop then stops.</summary>
    public event EventHandler<string>? CaptureFailed;

    public ScreenDisplayTarget SelectedDisplay
    {
        get
        {
            lock (_sync)
            {
                return _selectedDisplay;
            }
        }
    }

    /// <summary>Every monitor, the primary first.</summary>
    public IReadOnlyList<ScreenDisplayTarget> GetDisplays()
    {
        var displays = new List<ScreenDisplayTarget>();
        var previousContext = NativeMethods.SetThreadDpiAwarenessContext(PerMonitorAwareV2);
        try
        {
            NativeMethods.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (monitor, _, _, _) =>
            {
                var info = new MonitorInfoEx { Size = Marshal.SizeOf<MonitorInfoEx>() };
                if (NativeMethods.GetMonitorInfo(monitor, ref info))
                {
                    displays.Add(new ScreenDisplayTarget(info.DeviceName, info.Monitor.Left, info.Monitor.Top,
                        info.Monitor.Right - info.Monitor.Left, info.Monitor.Bottom - info.Monitor.Top,
                        (info.Flags & MonitorInfoPrimary) != 0));
                }
                return true;
            }, IntPtr.Zero);
        }
        finally
        {
            NativeMethods.SetThreadDpiAwarenessContext(previousContext);
        }
        return displays.OrderByDescending(display => display.IsPrimary).ToArray();
    }

    /// <summary>An unknown id returns false and keeps the current selection in display.</summary>
    public bool TrySelectDisplay(string id, out ScreenDisplayTarget display)
    {
        var match = GetDisplays().FirstOrDefault(candidate => candidate.Id == id);
        lock (_sync)
        {
            _selectedDisplay = match ?? _selectedDisplay;
            display = _selectedDisplay;
        }
        return match is not null;
    }

    public void Start()
    {
        lock (_sync)
        {
            if (_loop is { IsCompleted: false })
            {
                return;
            }
            _loopCancellation = new CancellationTokenSource();
            var cancellationToken = _loopCancellation.Token;
            // The loop watches the token itself; handing it to StartNew as well would cancel a loop that
            // has not begun yet, and StopAsync would then throw instead of returning.
            _loop = Task.Factory.StartNew(() => CaptureLoop(cancellationToken), CancellationToken.None,
                TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
    }

    public async Task StopAsync()
    {
        Task? loop;
        lock (_sync)
        {
            loop = _loop;
            _loopCancellation?.Cancel();
        }
        if (loop is not null)
        {
            await loop;
        }
    }

    private void CaptureLoop(CancellationToken cancellationToken)
    {
        NativeMethods.SetThreadDpiAwarenessContext(PerMonitorAwareV2);
        while (!cancellationToken.IsCancellationRequested)
        {
            var started = Stopwatch.GetTimestamp();
            CapturedScreenFrame frame;
            try
            {
                frame = CaptureFrame(SelectedDisplay);
            }
            catch (Exception exception) when (exception is ExternalException or InvalidOperationException
                                                  or ArgumentException or NotSupportedException)
            {
                CaptureFailed?.Invoke(this, "Der Bildschirm konnte nicht aufgenommen werden.");
                return;
            }
            FrameCaptured?.Invoke(this, frame);
            var remaining = FrameInterval - Stopwatch.GetElapsedTime(started);
            if (remaining > TimeSpan.Zero)
            {
                cancellationToken.WaitHandle.WaitOne(remaining);
            }
        }
    }

    private CapturedScreenFrame CaptureFrame(ScreenDisplayTarget display)
    {
        var started = Stopwatch.GetTimestamp();
        var screen = NativeMethods.GetDC(IntPtr.Zero);
        var memory = IntPtr.Zero;
        var bitmap = IntPtr.Zero;
        try
        {
            memory = NativeMethods.CreateCompatibleDC(screen);
            bitmap = NativeMethods.CreateCompatibleBitmap(screen, display.Width, display.Height);
            if (screen == IntPtr.Zero || memory == IntPtr.Zero || bitmap == IntPtr.Zero)
            {
                throw new Win32Exception();
            }
            var previous = NativeMethods.SelectObject(memory, bitmap);
            var copied = NativeMethods.BitBlt(memory, 0, 0, display.Width, display.Height, screen, display.Left,
                display.Top, SourceCopy | CaptureBlt);
            NativeMethods.SelectObject(memory, previous);
            if (!copied)
            {
                throw new Win32Exception();
            }
            BitmapSource source = Imaging.CreateBitmapSourceFromHBitmap(bitmap, IntPtr.Zero, Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            // Scaled down to fit the maximum payload size, keeping the aspect; never scaled up.
            var scale = Math.Min(1.0, Math.Min((double)_maximumPayloadWidth / display.Width,
                (double)_maximumPayloadHeight / display.Height));
            if (scale < 1.0)
            {
                source = new TransformedBitmap(source, new ScaleTransform(scale, scale));
            }
            var encoder = new JpegBitmapEncoder { QualityLevel = 70 };
            encoder.Frames.Add(BitmapFrame.Create(source));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            return new CapturedScreenFrame(stream.ToArray(), source.PixelWidth, source.PixelHeight,
                Stopwatch.GetElapsedTime(started).TotalMilliseconds);
        }
        finally
        {
            if (bitmap != IntPtr.Zero)
            {
                NativeMethods.DeleteObject(bitmap);
            }
            if (memory != IntPtr.Zero)
            {
                NativeMethods.DeleteDC(memory);
            }
            NativeMethods.ReleaseDC(IntPtr.Zero, screen);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MonitorInfoEx
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect WorkArea;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
    }

    private delegate bool MonitorEnumProc(IntPtr monitor, IntPtr deviceContext, IntPtr rect, IntPtr data);

    private static class NativeMethods
    {
        [DllImport("user32.dll")]
        internal static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);

        [DllImport("user32.dll")]
        internal static extern bool EnumDisplayMonitors(IntPtr deviceContext, IntPtr clip, MonitorEnumProc callback,
            IntPtr data);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfoEx info);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern IntPtr GetDC(IntPtr window);

        [DllImport("user32.dll")]
        internal static extern int ReleaseDC(IntPtr window, IntPtr deviceContext);

        [DllImport("gdi32.dll", SetLastError = true)]
        internal static extern IntPtr CreateCompatibleDC(IntPtr deviceContext);

        [DllImport("gdi32.dll", SetLastError = true)]
        internal static extern IntPtr CreateCompatibleBitmap(IntPtr deviceContext, int width, int height);

        [DllImport("gdi32.dll")]
        internal static extern IntPtr SelectObject(IntPtr deviceContext, IntPtr graphicsObject);

        [DllImport("gdi32.dll", SetLastError = true)]
        internal static extern bool BitBlt(IntPtr destination, int x, int y, int width, int height, IntPtr source,
            int sourceX, int sourceY, uint operation);

        [DllImport("gdi32.dll")]
        internal static extern bool DeleteObject(IntPtr graphicsObject);

        [DllImport("gdi32.dll")]
        internal static extern bool DeleteDC(IntPtr deviceContext);
    }
}
