/*
 * Shows notification popups one at a time. Callers queue forms, and a thread-pool timer ticking
 * every second takes at most one queued form per tick. A ShowPopupWorker then slides that form in
 * from the taskbar edge, waits, fades it out and closes it. The worker runs and blocks on the
 * timer thread and posts its changes to the form through an AsyncOperation captured where the
 * worker was created. An interlocked flag stops a new tick from starting a second popup while one
 * is still showing. CreateInstance must be called before Current is read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.ComponentModel;

using Obrabex.Sdx.ClientServer.CommonData;
using WindowsFormsApplication = System.Windows.Forms.Application;
using Obrabex.Sdx.ClientServer.CSLib;
using Obrabex.SystemTray.Forms;
using Obrabex.Sdx.ControlsLibrary.TaskDialog;
using Obrabex.Sdx.ControlsLibrary.SharedUI;

namespace Obrabex.SystemTray
{
    internal class PopupFormManager
    {
		private static PopupFormManager _current;

		public static PopupFormManager Current
		{
			get
			{
                if (_current == null)
                {
                    throw new InvalidOperationException("PopupFormManager instance not created");
                }
				
				return _current;
			}
		}

        public static void CreateInstance()
        {
            _current = new PopupFormManager();
        }

        private System.Threading.Timer _timer;

        /// <summary>
        /// Milliseconds a popup stays fully visible after scrolling in, 3000 by default. Each
        /// worker reads it when the form is queued, so a change affects only later popups.
        /// </summary>
        private int _popupDelay = 3000;
        private readonly Queue<ShowPopupWorker> _pendingItems = new Queue<ShowPopupWorker>();
        private readonly object _itemLock = new object();
        /// <summary>
        /// 0 when no popup is being shown, 1 while a tick is inside ShowPopupTimerEvent.
        /// </summary>
        private int _timerSpinLock;
        private readonly AsyncOperation _asyncOperation;

        protected PopupFormManager()
        {
            _timer = new System.Threading.Timer(ShowPopupTimerEvent, null, 1000, 1000);
            // Captured on the thread that constructs the manager. ShowStandardPopup posts through
            // it, so PopupForm is built, and its worker created, on that thread's context.
            _asyncOperation = AsyncOperationManager.CreateOperation(null);
        }

        public void ShowStandardPopup(PopupFormType type, string message)
        {
            _asyncOperation.Post(o =>
                {
                    var popup = new PopupForm
                        {
                            PopupType = type,
                            Message = message
                        };
                    
                    // Display notification.
                    ShowPopup(popup);
                }, null);
        }

        /// <summary>
        /// Only queues the form. The worker is built here, so the form is moved off-screen right
        /// away and its delay is fixed now.
        /// </summary>
        public void ShowPopup(Form form)
        {
            var item = new ShowPopupWorker(form, PopupDelay);
            lock (_itemLock)
            {
                _pendingItems.Enqueue(item);
            }
        }

        private void ShowPopupTimerEvent(object p)
        {
            // Takes the flag only when it was 0. A tick that arrives while a popup is still on
            // screen sees 1 and returns at once, so popups never overlap and each tick dequeues at
            // most one.
            int result = Interlocked.CompareExchange(ref _timerSpinLock, 1, 0);
            if (result == 0)
            {
                ShowPopupWorker popup = null;
                lock (_itemLock)
                {
                    if (_pendingItems.Count > 0)
                    {
                        popup = _pendingItems.Dequeue();
                    }
                }

                if (popup != null)
                {
                    popup.Show();
                }

                // Releases the flag only after the popup's whole show, delay and fade cycle has
                // returned.
                _timerSpinLock = 0;
            }
        }

		public int PopupDelay
		{
			get { return _popupDelay; }
			set { _popupDelay = value; }
		}
	}

    internal class ShowPopupWorker
    {
        /// <summary>
        /// Used both as the sleep in milliseconds between 5-pixel scroll steps and as the gap above
        /// the working-area bottom in the left-taskbar layout.
        /// </summary>
        private const int POPUPDELAY = 10;
        private readonly Form _form;
        private readonly AsyncOperation _asyncOperation;
        private readonly int _popupDelay;
        private bool _formClosed;
        /// <summary>
        /// Bounds of the form as last positioned. FadeOut uses them to test whether the cursor is
        /// over the popup.
        /// </summary>
        private Rectangle _rcForm = Rectangle.Empty;
        /// <summary>
        /// Set either by the one-shot delay timer or by the form closing, whichever comes first.
        /// </summary>
        private readonly AutoResetEvent _delayEvent = new AutoResetEvent(false);

        public ShowPopupWorker(Form f, int popupDelay)
        {
            _form = f;
            _popupDelay = popupDelay;
            InitForm();

            _asyncOperation = AsyncOperationManager.CreateOperation(null);
        }

        public void Show()
        {
            _asyncOperation.Post(o => _form.Show(), null);

            Scroll();
            Delay();

            // The user closed the popup during the delay, so there is nothing left to fade.
            if (_formClosed)
                return;

            bool done = false;
            // FadeOut returns false when the cursor is over the form. The worker then waits a
            // second and restarts the fade from full opacity, until a fade completes or the form
            // is closed.
            while (!done)
            {
                if (!(done = FadeOut()))
                {
                    Thread.Sleep(1000);
                    if (_formClosed) return;
                }
            }
        }

        private void Scroll()
        {
            switch (TaskBar.GetTaskBarPosition())
            {
                case TaskBar.BARPOS.Right:
                case TaskBar.BARPOS.Bottom:
                    ScrollFromBottom();
                    break;
                case TaskBar.BARPOS.Top:
                    ScrollFromTop();
                    break;
                case TaskBar.BARPOS.Left:
                    ScrollFromLeft();
                    break;
            }
        }

        private void ScrollFromBottom()
        {
            // The target is 5 pixels above the working-area bottom. For a 100-pixel form with a
            // working area ending at 1040, the target is 935, and the form moves up 5 pixels every
            // 10 ms until the last step not below 935.
            int wa = SystemInformation.WorkingArea.Bottom - _rcForm.Height - 5;
            for (int y = _form.Location.Y; y >= wa; y = y - 5)
            {
                // The step value travels as the post's state argument, so each queued move uses
                // its own position rather than the loop variable.
                _asyncOperation.Post(o =>
                                          {
                                              _form.Location = new Point(_form.Location.X, (int)o);
                                              _rcForm = new Rectangle(_form.Location, _form.Size);
                                          }, y);
                Thread.Sleep(POPUPDELAY);
            }
        }

        private void ScrollFromTop()
        {
           int wa = SystemInformation.WorkingArea.Top;

           // Starts just above the screen and moves down in 5-pixel steps until it reaches the
           // working-area top.
           for (int y = _form.Location.Y; y <= wa; y = y + 5)
           {
               _asyncOperation.Post(o =>
               {
                   _form.Location = new Point(_form.Location.X, (int)o);
                   _rcForm = new Rectangle(_form.Location, _form.Size);
               }, y);
               Thread.Sleep(POPUPDELAY);
           }
        }

        private void ScrollFromLeft()
        {
            int wa = SystemInformation.WorkingArea.Left + 5;

            for (int x = _form.Location.X; x <= wa; x = x + 5)
            {
                _asyncOperation.Post(o =>
                    {
                        _form.Location = new Point((int)o, _form.Location.Y);
                        _rcForm = new Rectangle(_form.Location, _form.Size);
                    }, x);
                Thread.Sleep(POPUPDELAY);
            }
        }

        private void InitForm()
        {
            _form.StartPosition = FormStartPosition.Manual;
            // Subscribe to Form Closed to destroy the form
            _form.FormClosed += OnFormClosed;

            int x = 0;
            int y = 0;

            // Places the form just off-screen beyond the taskbar edge, so the scroll methods can
            // slide it into view from there.
            switch (TaskBar.GetTaskBarPosition())
            {
                case TaskBar.BARPOS.Right:
                case TaskBar.BARPOS.Bottom:
                    x = SystemInformation.WorkingArea.Right - _form.Width - 5;
                    y = Screen.PrimaryScreen.Bounds.Bottom;
                    break;

                case TaskBar.BARPOS.Top:
                    x = SystemInformation.WorkingArea.Right - _form.Width - 5;
                    y = Screen.PrimaryScreen.Bounds.Top - _form.Height;
                    break;

                case TaskBar.BARPOS.Left:
                    x = Screen.PrimaryScreen.Bounds.Left - _form.Width;
                    y = Screen.PrimaryScreen.WorkingArea.Bottom - (_form.Height + POPUPDELAY);
                    break;
            }

            _form.Location = new Point(x, y);
            _form.TopMost = true;
            _rcForm = new Rectangle(_form.Location, _form.Size);
        }

        private bool FadeOut()
        {
            // Lowers opacity in 0.1 steps every 50 ms. If the cursor is over the form at any step,
            // opacity is set back to 1 and the fade is abandoned.
            for (double d = 1.0; d >= 0; d = d - 0.1)
            {
                if (_rcForm.Contains(System.Windows.Forms.Cursor.Position))
                {
                    _asyncOperation.Post(o => _form.Opacity = 1.0, null);
                    return false;
                }
                else
                {
                    _asyncOperation.Post(o => _form.Opacity = (double)o, d);
                    Thread.Sleep(50);
                }
            }

            // Closing triggers OnFormClosed, which marks the worker closed and disposes the form.
            _asyncOperation.Post(o => _form.Close(), null);
            return true;
        }

        /// <summary>
        /// Runs whether the user or FadeOut closed the form. Setting the event ends a Delay that is
        /// still waiting.
        /// </summary>
        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            _formClosed = true;
            _form.Dispose();
            _delayEvent.Set();
        }

        private void Delay()
        {
            // One-shot timer, with a period of -1, that sets the event after the popup delay. The
            // wait ends at whichever comes first, the timer or the form closing.
            using (System.Threading.Timer timer = new System.Threading.Timer(o => _delayEvent.Set(), null, _popupDelay, -1))
            {
                // Wait until the delay time has elapsed or the user has
                // closed the pop-up form.
                _delayEvent.WaitOne();
            }
        }
    }
}
