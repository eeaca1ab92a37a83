// Stand-in for the maker's small progress window of the SharedUI progress workers: a message, a marquee bar, an optional Cancel button.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Obrabex.Sdx.Controls.SharedUI
{
    /// <summary>A small fixed window with a message, a marquee progress bar and an optional Cancel button.</summary>
    internal class WorkerProgressForm : Form
    {
        readonly Label _message;

        public WorkerProgressForm(string text, bool cancellable)
        {
            Text = "Obrabex Switch";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(320, cancellable ? 110 : 75);
            _message = new Label { Text = text, Location = new Point(12, 12), Size = new Size(296, 20) };
            var bar = new ProgressBar { Style = ProgressBarStyle.Marquee, Location = new Point(12, 40), Size = new Size(296, 18) };
            Controls.Add(_message);
            Controls.Add(bar);
            if (cancellable)
            {
                var cancel = new Button { Text = "Cancel", Location = new Point(233, 72), Size = new Size(75, 26) };
                cancel.Click += (s, e) => CancelRequested?.Invoke(this, EventArgs.Empty);
                Controls.Add(cancel);
                CancelButton = cancel;
            }
        }

        /// <summary>Raised by the Cancel button and by closing the window.</summary>
        public event EventHandler CancelRequested;

        public string Message
        {
            get { return _message.Text; }
            set { _message.Text = value; }
        }

        /// <summary>True once the owner closes the window itself (not a user cancel).</summary>
        public bool Finished { get; set; }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (!Finished && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                CancelRequested?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Shows the window owned by owner when that is a form of this process (Mono cannot own by a foreign handle).</summary>
        public void ShowOwned(IWin32Window owner)
        {
            var control = owner == null || owner.Handle == IntPtr.Zero ? null : Control.FromHandle(owner.Handle);
            if (control != null && control.TopLevelControl is Form)
            {
                Show(control.TopLevelControl);
            }
            else
            {
                Show();
            }
        }

        /// <summary>Closes the window without raising CancelRequested.</summary>
        public void Finish()
        {
            Finished = true;
            Close();
            Dispose();
        }
    }
}
