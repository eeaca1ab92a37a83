// Stand-in for the maker's Obrabex.Sdx.Controls.SdxNotifyIcon and TrayAnimation: a NotifyIcon wrapper that composes image and overlay into the tray icon, animates it, shows a tooltip form and reports where the taskbar is.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Obrabex.Sdx.ControlsLibrary.SharedUI;

namespace Obrabex.Sdx.Controls
{
    /// <summary>
    /// Frames of a tray icon animation.
    /// </summary>
    public class TrayAnimation
    {
        public TrayAnimation()
        {
            FramesPerSecond = 10;
            Frames = new ImageList { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(16, 16) };
        }

        public int FramesPerSecond { get; set; }
        public ImageList Frames { get; private set; }
    }

    /// <summary>
    /// Tray icon built from an image and an overlay. Calls from other threads are passed to the
    /// thread that created it.
    /// </summary>
    public class SdxNotifyIcon : Component
    {
        private const int ToolTipMilliseconds = 3000;

        private readonly NotifyIcon _notifyIcon = new NotifyIcon();
        private readonly System.Windows.Forms.Timer _animationTimer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer _toolTipTimer = new System.Windows.Forms.Timer { Interval = ToolTipMilliseconds };
        private readonly SynchronizationContext _context;
        private readonly int _threadId;
        private object _icon;
        private Image _image;
        private Image _overlay;
        private Icon _shownIcon;
        private TrayAnimation _animation;
        private int _frame;
        private Point _lastMouse;
        private Form _toolTipForm;

        /// <summary>In the order of TaskBar.BARPOS, which Position casts.</summary>
        public enum TaskBarPosition
        {
            Right,
            Bottom,
            Top,
            Left
        }

        public SdxNotifyIcon(IContainer container)
        {
            if (container != null)
            {
                container.Add(this);
            }
            _context = SynchronizationContext.Current as WindowsFormsSynchronizationContext;
            _threadId = Thread.CurrentThread.ManagedThreadId;
            UiThread.Capture();
            _notifyIcon.MouseClick += OnNotifyIconMouseClick;
            _notifyIcon.MouseMove += OnNotifyIconMouseMove;
            _animationTimer.Tick += OnAnimationTick;
            _toolTipTimer.Tick += (s, e) => HideToolTip();
        }

        public event MouseEventHandler MouseClick;

        /// <summary>
        /// A System.Drawing.Icon shown while no Image is set; may be null.
        /// </summary>
        public object Icon
        {
            get { return _icon; }
            set
            {
                _icon = value;
                OnUiThread(UpdateIcon);
            }
        }

        /// <summary>
        /// The icon's picture; setting it stops a running animation.
        /// </summary>
        public Image Image
        {
            get { return _image; }
            set
            {
                OnUiThread(() =>
                {
                    _animationTimer.Stop();
                    _animation = null;
                    _image = value;
                    UpdateIcon();
                });
            }
        }

        /// <summary>
        /// Drawn over the image (and over animation frames); may be null.
        /// </summary>
        public Image OverlayImage
        {
            get { return _overlay; }
            set
            {
                OnUiThread(() =>
                {
                    _overlay = value;
                    if (_animation == null)
                    {
                        UpdateIcon();
                    }
                });
            }
        }

        public bool ToolTipEnabled { get; set; }

        /// <summary>
        /// Shown near the icon while the mouse moves over it and ToolTipEnabled is set.
        /// </summary>
        public Form ToolTipForm
        {
            get { return _toolTipForm; }
            set
            {
                HideToolTip();
                _toolTipForm = value;
            }
        }

        /// <summary>
        /// The NotifyIcon's own tooltip, cut to the 63 characters it accepts.
        /// </summary>
        public string ToolTipText
        {
            get { return _notifyIcon.Text; }
            set
            {
                string text = value ?? string.Empty;
                OnUiThread(() => _notifyIcon.Text = text.Length > 63 ? text.Substring(0, 63) : text);
            }
        }

        public bool Visible
        {
            get { return _notifyIcon.Visible; }
            set { OnUiThread(() => _notifyIcon.Visible = value); }
        }

        /// <summary>
        /// The screen the cursor is on, where the tray is clicked.
        /// </summary>
        public Screen Screen
        {
            get { return Screen.FromPoint(Cursor.Position); }
        }

        /// <summary>
        /// The screen edge the taskbar is on: where the working area and the bounds differ.
        /// </summary>
        public TaskBarPosition Position
        {
            get { return (TaskBarPosition)TaskBar.GetTaskBarPosition(Screen); }
        }

        /// <summary>
        /// The size of the taskbar strip; a 30 px strip at the bottom when no space is reserved.
        /// </summary>
        public Size TaskBarSize
        {
            get
            {
                Rectangle wa = Screen.WorkingArea, b = Screen.Bounds;
                switch (Position)
                {
                    case TaskBarPosition.Top:
                        return new Size(b.Width, wa.Top - b.Top);
                    case TaskBarPosition.Left:
                        return new Size(wa.Left - b.Left, b.Height);
                    case TaskBarPosition.Right:
                        return new Size(b.Right - wa.Right, b.Height);
                    default:
                        return new Size(b.Width, b.Bottom > wa.Bottom ? b.Bottom - wa.Bottom : 30);
                }
            }
        }

        /// <summary>
        /// Shows the menu at the cursor, opening away from the taskbar.
        /// </summary>
        public void ShowMenu(ContextMenuStrip menu)
        {
            HideToolTip();
            ToolStripDropDownDirection direction;
            switch (Position)
            {
                case TaskBarPosition.Top:
                    direction = ToolStripDropDownDirection.BelowLeft;
                    break;
                case TaskBarPosition.Left:
                    direction = ToolStripDropDownDirection.AboveRight;
                    break;
                default:
                    direction = ToolStripDropDownDirection.AboveLeft;
                    break;
            }
            menu.Show(Cursor.Position, direction);
        }

        /// <summary>
        /// Cycles the animation's frames (with the overlay) as the icon until Image is set.
        /// </summary>
        public void StartAnimation(TrayAnimation animation)
        {
            OnUiThread(() =>
            {
                _animationTimer.Stop();
                _animation = animation;
                _frame = 0;
                if (animation == null || animation.Frames.Images.Count == 0)
                {
                    _animation = null;
                    UpdateIcon();
                    return;
                }
                _animationTimer.Interval = Math.Max(1, 1000 / Math.Max(1, animation.FramesPerSecond));
                OnAnimationTick(this, EventArgs.Empty);
                _animationTimer.Start();
            });
        }

        private void OnAnimationTick(object sender, EventArgs e)
        {
            if (_animation == null)
            {
                return;
            }
            ImageList.ImageCollection images = _animation.Frames.Images;
            if (images.Count == 0)
            {
                return;
            }
            using (Image frame = images[_frame++ % images.Count])
            {
                ShowIcon(Compose(frame, _overlay));
            }
        }

        private void UpdateIcon()
        {
            if (_image != null)
            {
                ShowIcon(Compose(_image, _overlay));
            }
            else
            {
                ShowIcon(null);
            }
        }

        private void ShowIcon(Icon composed)
        {
            Icon old = _shownIcon;
            _shownIcon = composed;
            _notifyIcon.Icon = composed ?? _icon as Icon;
            if (old != null)
            {
                old.Dispose();
            }
        }

        /// <summary>
        /// The image scaled to the tray icon size, with the overlay on top (scaled to the icon
        /// when larger, else in the bottom-right corner).
        /// </summary>
        private static Icon Compose(Image image, Image overlay)
        {
            int size = SystemInformation.SmallIconSize.Width >= 24 ? 24 : 16;
            using (var bitmap = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(image, 0, 0, size, size);
                    if (overlay != null)
                    {
                        if (overlay.Width >= size || overlay.Height >= size)
                        {
                            g.DrawImage(overlay, 0, 0, size, size);
                        }
                        else
                        {
                            g.DrawImage(overlay, size - overlay.Width, size - overlay.Height, overlay.Width, overlay.Height);
                        }
                    }
                }
                IntPtr hicon = bitmap.GetHicon();
                using (Icon icon = System.Drawing.Icon.FromHandle(hicon))
                {
                    return (Icon)icon.Clone();
                }
            }
        }

        private void OnNotifyIconMouseClick(object sender, MouseEventArgs e)
        {
            HideToolTip();
            MouseEventHandler handler = MouseClick;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private void OnNotifyIconMouseMove(object sender, MouseEventArgs e)
        {
            Form form = ToolTipForm;
            if (!ToolTipEnabled || form == null || form.IsDisposed)
            {
                return;
            }
            _toolTipTimer.Stop();
            _toolTipTimer.Start();
            Point mouse = Cursor.Position;
            if (form.Visible && mouse == _lastMouse)
            {
                return;
            }
            _lastMouse = mouse;
            form.StartPosition = FormStartPosition.Manual;
            form.Location = ToolTipLocation(form.Size, mouse);
            if (!form.Visible)
            {
                form.Show();
                // An auto-sized form takes its size when first shown.
                form.Location = ToolTipLocation(form.Size, mouse);
            }
        }

        /// <summary>
        /// Next to the cursor on the side away from the taskbar, kept inside the working area.
        /// </summary>
        private Point ToolTipLocation(Size size, Point mouse)
        {
            Rectangle wa = Screen.WorkingArea;
            int x = mouse.X - size.Width / 2;
            int y = mouse.Y - size.Height - 8;
            switch (Position)
            {
                case TaskBarPosition.Top:
                    y = mouse.Y + 16;
                    break;
                case TaskBarPosition.Left:
                    x = wa.Left + 4;
                    break;
                case TaskBarPosition.Right:
                    x = wa.Right - size.Width - 4;
                    break;
            }
            x = Math.Max(wa.Left, Math.Min(x, wa.Right - size.Width));
            y = Math.Max(wa.Top, Math.Min(y, wa.Bottom - size.Height));
            return new Point(x, y);
        }

        private void HideToolTip()
        {
            _toolTipTimer.Stop();
            Form form = ToolTipForm;
            if (form != null && !form.IsDisposed && form.Visible)
            {
                form.Hide();
            }
        }

        private void OnUiThread(Action action)
        {
            if (_context != null && Thread.CurrentThread.ManagedThreadId != _threadId)
            {
                _context.Post(_ => action(), null);
            }
            else
            {
                action();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _animationTimer.Dispose();
                _toolTipTimer.Dispose();
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
                if (_shownIcon != null)
                {
                    _shownIcon.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}
