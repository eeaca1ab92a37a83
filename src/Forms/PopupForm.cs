/*
 * A borderless, top-most 300x90 notice with no taskbar entry, placed manually by whoever shows it.
 * A headered panel fills the form and holds a message label. Clicks on the form, the panel or the
 * label all close it, because a click on a child control does not raise the form's own OnClick.
 * PopupType switches the header title and colour between the error and information styles.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Obrabex.SystemTray.Forms
{
    /// <summary>
    /// The small borderless notice that PopupFormManager slides in above the tray. A click anywhere
    /// on it closes it.
    /// </summary>
    internal class PopupForm : Form
    {
        private readonly HeaderedPanel _panel;
        private readonly Label _message;
        private PopupFormType _popupType;

        public PopupForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            ShowIcon = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(300, 90);
            BackColor = Color.White;
            Text = "Obrabex Switch";

            _panel = new HeaderedPanel
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                Padding = new Padding(8, 6, 8, 6),
                Font = new Font("Arial", 9F, FontStyle.Bold)
            };
            _message = new Label
            {
                Dock = DockStyle.Fill,
                Font = new Font("Arial", 9F),
                TextAlign = ContentAlignment.TopLeft
            };
            _panel.Controls.Add(_message);
            Controls.Add(_panel);

            _panel.Click += OnClicked;
            _message.Click += OnClicked;
            // Goes through the property setter rather than the field, so the header text and
            // colour are set from the start.
            PopupType = PopupFormType.Information;
        }

        /// <summary>
        /// Error shows a red header titled as an error; anything else is an information notice.
        /// </summary>
        public PopupFormType PopupType
        {
            get { return _popupType; }
            set
            {
                _popupType = value;
                bool error = value == PopupFormType.Error;
                _panel.HeaderText = error ? "Obrabex Switch - Error" : "Obrabex Switch";
                _panel.HeaderColor = error ? Color.Firebrick : Color.SteelBlue;
            }
        }

        public string Message
        {
            get { return _message.Text; }
            // Message reads and writes the label directly, so setting it after the form is shown
            // updates the visible text.
            set { _message.Text = value; }
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            Close();
        }

        private void OnClicked(object sender, EventArgs e)
        {
            Close();
        }
    }
}
