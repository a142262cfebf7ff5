/*
 * Shows a borderless, click-through window with per-pixel alpha over a fraction of the primary
 * screen, and animates PNG frames in it while the machine is locked. Run checks for layout.json.
 * The constructor then loads the layout and frames, places the window and opens the named event
 * that the service sets on each failed sign-in. A WinForms timer calls Step once per frame. Step
 * tracks input and failures, advances an idle/angry state machine, draws one frame through
 * UpdateLayeredWindow, and from time to time reloads a changed theme and reasserts topmost. Frames
 * are kept as PNG bytes and decoded on every draw.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Text.Json;

namespace EvneVia
{
    // An overlay over part of the primary screen while the machine is locked.
    // It plays idle frames and switches to angry frames on input or after a
    // failed sign-in. It is always on top and never takes focus. Frames are
    // PNG files that are decoded when they are drawn.
    internal sealed class SecureOverlayForm : Form
    {
        /// <summary>
        /// Holds the window region as fractions of the primary screen, plus Fps. It is replaced on
        /// each successful load and kept as it is when a load fails.
        /// </summary>
        private OverlayLayout _layout;
        /// <summary>
        /// Raw PNG bytes in sorted path order. A frame that fails to draw is removed from whichever
        /// list holds it.
        /// </summary>
        private readonly List<byte[]> _idle = new List<byte[]>();
        private readonly List<byte[]> _angry = new List<byte[]>();
        // At most 240 frames, each file at most 4 MB.
        private const int MaxFrames = 240;
        private const long MaxFrameBytes = 4L * 1024 * 1024;
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Index of the next frame. It counts up during idle play and rising angry play, and counts
        /// down while stepping back to idle.
        /// </summary>
        private int _frame;
        /// <summary>
        /// UTC time of the last observed input change. MinValue means no input has been seen yet,
        /// so the overlay starts idle.
        /// </summary>
        private DateTime _lastActivity = DateTime.MinValue;
        /// <summary>
        /// Together with _goingBack: angry with _goingBack false plays angry frames forward, and
        /// both true plays them backward toward idle.
        /// </summary>
        private bool _angryMode;
        private bool _goingBack;
        /// <summary>
        /// Failed sign-ins keep the overlay busy until this UTC time.
        /// </summary>
        private DateTime _furyUntil = DateTime.MinValue;
        /// <summary>
        /// Tick count from GetLastInputInfo. It is only compared for change, so tick wraparound
        /// does not matter.
        /// </summary>
        private uint _lastInput;
        /// <summary>
        /// Stays null when the service's event cannot be opened, and then failed sign-ins produce
        /// no reaction.
        /// </summary>
        private EventWaitHandle? _failSignal;

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT32 { public int x; public int y; }
        [StructLayout(LayoutKind.Sequential)]
        private struct SIZE { public int cx; public int cy; }
        /// <summary>
        /// Pack = 1 keeps the struct at four bytes in the field order the native call expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct BLENDFUNCTION
        {
            public byte BlendOp;
            public byte BlendFlags;
            public byte SourceConstantAlpha;
            public byte AlphaFormat;
        }

        [DllImport("user32.dll", EntryPoint = "UpdateLayeredWindow")]
        private static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref POINT32 pptDst,
            ref SIZE psize, IntPtr hdcSrc, ref POINT32 pprSrc, int crKey, ref BLENDFUNCTION pblend, int dwFlags);
        [DllImport("user32.dll", EntryPoint = "GetDC")] private static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll", EntryPoint = "ReleaseDC")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
        [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC")] private static extern IntPtr CreateCompatibleDC(IntPtr hDC);
        [DllImport("gdi32.dll", EntryPoint = "DeleteDC")] private static extern bool DeleteDC(IntPtr hdc);
        [DllImport("gdi32.dll", EntryPoint = "SelectObject")] private static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObject);
        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")] private static extern bool DeleteObject(IntPtr hObject);
        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after,
            int x, int y, int cx, int cy, uint flags);

        public SecureOverlayForm()
        {
            _layout = OverlayLayout.Default;
            LoadFrames();
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            TopMost = true;
            PlaceWindow();
            _timer.Interval = FrameInterval;
            _timer.Tick += (_, _) => Step();
            // Seeding with the current tick keeps input from before the overlay appeared from
            // counting as activity.
            _lastInput = LastInputTick();
            try
            {
                _failSignal = EventWaitHandle.OpenExisting(SecurePaths.FailEventName);
                // Reset drops a signal left over from a failure before this overlay started. Any
                // failure to open the event is ignored.
                _failSignal.Reset();
            }
            catch { }
        }

        /// <summary>
        /// Example: Fps 24 gives 1000 / 24 = 41 ms. The clamp keeps the interval between 16 and
        /// 1000 ms.
        /// </summary>
        private int FrameInterval => 1000 / Math.Clamp(_layout.Fps, 1, 60);

        private void PlaceWindow()
        {
            // Example: a 1920x1080 screen at 0,0 with Left 0.25, Top 0.5, Width 0.5 and Height
            // 0.25 gives a 960x270 window at 480,540.
            var bounds = Displays.PrimaryBounds;
            Bounds = new Rectangle(
                bounds.Left + (int)(bounds.Width * _layout.Left),
                bounds.Top + (int)(bounds.Height * _layout.Top),
                (int)(bounds.Width * _layout.Width),
                (int)(bounds.Height * _layout.Height));
        }

        // layout.json ships beside the PNGs. A layout that is too large or
        // out of range falls back to the default layout.
        private void LoadFrames()
        {
            try
            {
                string layoutFile = Path.Combine(SecurePaths.Frames, "layout.json");
                // A missing layout.json makes Length throw, so the catch logs it and the current
                // layout and frame lists stay as they were.
                var layout = new FileInfo(layoutFile).Length > 4096 ? null
                    : JsonSerializer.Deserialize<OverlayLayout>(File.ReadAllText(layoutFile));
                _layout = layout is not null && LayoutOk(layout) ? layout : OverlayLayout.Default;
                _idle.Clear();
                _idle.AddRange(ReadFrames("idle-*.png"));
                _angry.Clear();
                _angry.AddRange(ReadFrames("angry-*.png"));
                // The stamp is set only after a full load, so a failed load is tried again at the
                // next reload check.
                _framesStamp = File.GetLastWriteTimeUtc(layoutFile);
            }
            catch (Exception e)
            {
                SecurePaths.LogLine("overlay frames: " + e.Message);
            }
        }

        /// <summary>
        /// The 1.0001 limit lets a region that ends at the screen edge pass despite floating-point
        /// rounding. Fps must already be 1 to 60 here, although FrameInterval clamps it as well.
        /// </summary>
        private static bool LayoutOk(OverlayLayout l) =>
            double.IsFinite(l.Left) && double.IsFinite(l.Top)
            && double.IsFinite(l.Width) && double.IsFinite(l.Height)
            && l.Fps is >= 1 and <= 60
            && l.Left >= 0 && l.Top >= 0
            && l.Width > 0.01 && l.Height > 0.01
            && l.Left + l.Width <= 1.0001 && l.Top + l.Height <= 1.0001;

        // Only PNGs, at most 8192 pixels each way.
        private static List<byte[]> ReadFrames(string pattern)
        {
            string[] files = Directory.GetFiles(SecurePaths.Frames, pattern);
            // Take runs before the filters, so at most 240 files are examined and fewer may
            // survive.
            return files.Order().Take(MaxFrames)
                .Where(f => { try { long n = new FileInfo(f).Length; return n > 0 && n <= MaxFrameBytes; } catch { return false; } })
                .Select(f => { try { return File.ReadAllBytes(f); } catch { return null!; } })
                .Where(b => b is { Length: > 24 } && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G' && PngSizeOk(b))
                .ToList();
        }

        private static bool PngSizeOk(byte[] b)
        {
            // Bytes 16 to 23 hold the IHDR width and height in big-endian order, so 00 00 03 20
            // gives 800. A value with the top bit set becomes negative and fails the w > 0 test.
            int w = b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19];
            int h = b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23];
            return w > 0 && w <= 8192 && h > 0 && h <= 8192;
        }

        // Pick up a new theme without restarting the overlay. The bounds and
        // the interval are updated in place.
        private void ReloadFramesIfChanged()
        {
            try
            {
                string layoutFile = Path.Combine(SecurePaths.Frames, "layout.json");
                // Nothing to do when the file is missing or its write time matches the last
                // successful load.
                if (!File.Exists(layoutFile) || File.GetLastWriteTimeUtc(layoutFile) == _framesStamp) return;
                LoadFrames();
                PlaceWindow();
                _timer.Interval = FrameInterval;
                SecurePaths.LogLine("overlay reloaded frames");
            }
            catch { }
        }

        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // WS_EX_LAYERED, WS_EX_TOOLWINDOW, WS_EX_TRANSPARENT, WS_EX_TOPMOST and
                // WS_EX_NOACTIVATE give per-pixel alpha, no taskbar button, mouse pass-through,
                // topmost placement and no activation.
                cp.ExStyle |= Native.WS_EX_LAYERED | Native.WS_EX_TOOLWINDOW | 0x00000020 | 0x00000008 | Native.WS_EX_NOACTIVATE;
                return cp;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Drawing once before the timer starts shows the first frame without waiting a full
            // interval.
            Step();
            _timer.Start();
            SecurePaths.LogLine($"overlay shown {Bounds} frames {_idle.Count}/{_angry.Count} desktop={Native.InputDesktopName()}");
        }

        private void Step()
        {
            uint input = LastInputTick();
            if (input != _lastInput)
            {
                _lastInput = input;
                _lastActivity = DateTime.UtcNow;
            }

            // The service signals each failed sign-in.
            if (_failSignal is not null && _failSignal.WaitOne(0))
            {
                // Every failure moves the deadline to 10 seconds after the latest one.
                _furyUntil = DateTime.UtcNow.AddSeconds(10);
                if (_angryMode && _goingBack)
                {
                    // A failure during step-back turns it into a rising sequence again.
                    _goingBack = false;
                }
                // A rising sequence restarts from frame 0. If the overlay is not yet angry, the
                // busy check below starts one at 0 anyway.
                if (_angryMode) _frame = 0;
                SecurePaths.LogLine("overlay: wrong password");
            }

            // Example: input 3 seconds ago makes the overlay busy, and input 5 seconds ago with no
            // recent failure does not.
            bool busy = (DateTime.UtcNow - _lastActivity).TotalSeconds < 4
                        || DateTime.UtcNow < _furyUntil;
            // Fury rises out of idle and, once raised, steps back down the
            // same frames.
            if (busy && !_angryMode)
            {
                _angryMode = true; _goingBack = false; _frame = 0;
            }
            if (!busy && _angryMode && !_goingBack)
            {
                _goingBack = true;
                // Step-back starts from the last shown angry index, clamped to the list. With 20
                // frames and _frame at 35 it starts at 19 and takes 20 ticks to reach idle.
                _frame = Math.Max(0, Math.Min(_frame, _angry.Count - 1));
            }
            // A theme with no angry frames stays idle.
            if (_angryMode && _angry.Count == 0) { _angryMode = _goingBack = false; _frame = 0; }

            byte[]? frame;
            if (_angryMode && _angry.Count > 0)
            {
                if (_goingBack)
                {
                    frame = _angry[Math.Clamp(_frame, 0, _angry.Count - 1)];
                    // After frame 0 is shown, the overlay returns to idle and idle play restarts
                    // at 0.
                    if (--_frame < 0) { _angryMode = _goingBack = false; _frame = 0; }
                }
                else
                {
                    // With 20 angry frames, ticks 0 to 19 show each frame once. After that, _frame
                    // 20 maps to 12, 27 maps to 19 and 28 maps back to 12, looping the last eight.
                    // With fewer than eight frames, the clamp keeps the index in range.
                    int idx = _frame < _angry.Count ? _frame : (_angry.Count - 8) + ((_frame - _angry.Count) % 8);
                    frame = _angry[Math.Clamp(idx, 0, _angry.Count - 1)];
                    _frame++;
                }
            }
            else
            {
                if (_frame < 0) _frame = 0;
                // Idle frames loop. With no idle frames, nothing is drawn and the window keeps its
                // last image.
                frame = _idle.Count > 0 ? _idle[_frame % _idle.Count] : null;
                _frame++;
            }

            if (frame is not null) Draw(frame);

            // If the overlay ever gets focus, close it instead of holding on
            // to the input.
            if (Native.GetForegroundWindow() == Handle)
            {
                SecurePaths.LogLine("overlay got focus, closing");
                Close();
                return;
            }

            // Pick up a theme change without anyone restarting the service.
            if (_frame % 60 == 0) ReloadFramesIfChanged();

            // Keep on top.
            if (_frame % 6 == 0)
                SetWindowPos(Handle, new IntPtr(-1), 0, 0, 0, 0, 0x0002 | 0x0001 | Native.SWP_NOACTIVATE);
        }

        // One bad frame must not throw on every timer tick. It is dropped instead.
        private void Draw(byte[] png)
        {
            try { DrawFrame(png); }
            catch (Exception e)
            {
                // Removing by reference drops this exact array from either list, and later ticks
                // index into the shorter lists.
                _idle.Remove(png); _angry.Remove(png);
                SecurePaths.LogLine("overlay frame dropped: " + e.Message);
            }
        }

        private void DrawFrame(byte[] png)
        {
            using var ms = new MemoryStream(png);
            using var src = new Bitmap(ms);
            // Premultiplied ARGB is the format that per-pixel alpha in UpdateLayeredWindow uses.
            using var bmp = new Bitmap(Width, Height, PixelFormat.Format32bppPArgb);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                if (src.Width == Width && src.Height == Height)
                {
                    // SourceCopy copies alpha as it is when no scaling is needed. Otherwise
                    // bicubic scaling stretches the frame to the window size.
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    g.DrawImageUnscaled(src, 0, 0);
                }
                else
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(src, 0, 0, Width, Height);
                }
            } // the graphics context must be gone before the blit

            IntPtr screenDc = GetDC(IntPtr.Zero);
            IntPtr memDc = CreateCompatibleDC(screenDc);
            // A transparent background colour keeps fully transparent pixels transparent in the
            // GDI bitmap.
            IntPtr hBitmap = bmp.GetHbitmap(Color.FromArgb(0));
            IntPtr old = SelectObject(memDc, hBitmap);
            try
            {
                var size = new SIZE { cx = Width, cy = Height };
                var src32 = new POINT32 { x = 0, y = 0 };
                var pos = new POINT32 { x = Left, y = Top };
                // AlphaFormat 1 is AC_SRC_ALPHA and constant alpha 255 leaves per-pixel alpha
                // unchanged. Flag 2 is ULW_ALPHA.
                var blend = new BLENDFUNCTION { BlendOp = 0, SourceConstantAlpha = 255, AlphaFormat = 1 };
                UpdateLayeredWindow(Handle, screenDc, ref pos, ref size, memDc, ref src32, 0, ref blend, 2);
            }
            finally
            {
                // The old object is selected back before DeleteObject so the bitmap is no longer
                // selected into the DC when it is deleted.
                SelectObject(memDc, old);
                DeleteObject(hBitmap);
                DeleteDC(memDc);
                ReleaseDC(IntPtr.Zero, screenDc);
            }
        }

        private static uint LastInputTick()
        {
            var li = new Native.LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<Native.LASTINPUTINFO>() };
            // Returns 0 when the call fails.
            return Native.GetLastInputInfo(ref li) ? li.dwTime : 0;
        }
        /// <summary>
        /// Last write time of layout.json at the last successful load, and the default value until
        /// then.
        /// </summary>
        private DateTime _framesStamp;

        public static void Run()
        {
            try
            {
                // Without layout.json no window is created and the process returns at once.
                if (!File.Exists(Path.Combine(SecurePaths.Frames, "layout.json")))
                {
                    SecurePaths.LogLine("overlay: no frames");
                    return;
                }
                // Blocks until the form closes, either through the focus check or when the service
                // kills the process.
                Application.Run(new SecureOverlayForm());
            }
            catch (Exception ex) { SecurePaths.LogLine("overlay crashed: " + ex); }
        }
    }
}
