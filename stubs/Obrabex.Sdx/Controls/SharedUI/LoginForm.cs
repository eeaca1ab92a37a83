// Stand-in for the maker's Obrabex.Sdx.Controls.SharedUI.LoginForm and LoginEventArgs: the sign-in window, built in code.
using System;
using System.Drawing;
using System.Windows.Forms;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.Common;

namespace Obrabex.Sdx.Controls.SharedUI
{
    public class LoginEventArgs : EventArgs
    {
        public LoginEventArgs(string userId, Secret password)
        {
            UserId = userId;
            Password = password;
        }

        public string UserId { get; private set; }
        public Secret Password { get; private set; }
    }

    /// <summary>
    /// Asks for user id and password; OK raises DoLogin, and the caller reports back through
    /// ShowProgress, ShowDetails and SaveUserToken and closes the form on success.
    /// </summary>
    public class LoginForm : Form
    {
        private readonly TextBox _userId;
        private readonly TextBox _password;
        private readonly CheckBox _autoSignIn;
        private readonly Label _details;
        private readonly Button _ok;
        private readonly Button _cancel;
        private bool _supportAutoSignin;

        public LoginForm()
        {
            Text = "Sign in to Obrabex Switch";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(340, 212);

            Controls.Add(new Label
            {
                Text = "Sign in to Obrabex Switch",
                Font = new Font(Font.FontFamily, 11f, FontStyle.Bold),
                ForeColor = Color.SteelBlue,
                Bounds = new Rectangle(12, 12, 316, 24)
            });
            Controls.Add(new Label { Text = "User id:", Bounds = new Rectangle(12, 50, 80, 20), TextAlign = ContentAlignment.MiddleLeft });
            _userId = new TextBox { Name = "UserId", Bounds = new Rectangle(96, 50, 232, 20) };
            Controls.Add(_userId);
            Controls.Add(new Label { Text = "Password:", Bounds = new Rectangle(12, 80, 80, 20), TextAlign = ContentAlignment.MiddleLeft });
            _password = new TextBox { Name = "Password", Bounds = new Rectangle(96, 80, 232, 20), UseSystemPasswordChar = true };
            Controls.Add(_password);
            _autoSignIn = new CheckBox { Name = "AutoSignIn", Text = "Sign in automatically", Bounds = new Rectangle(96, 106, 232, 22), Visible = false };
            Controls.Add(_autoSignIn);
            _details = new Label { Name = "Details", Bounds = new Rectangle(12, 132, 316, 36) };
            Controls.Add(_details);
            _ok = new Button { Name = "OK", Text = "OK", Bounds = new Rectangle(172, 176, 75, 26) };
            _ok.Click += OnOk;
            Controls.Add(_ok);
            _cancel = new Button { Name = "Cancel", Text = "Cancel", Bounds = new Rectangle(253, 176, 75, 26), DialogResult = DialogResult.Cancel };
            _cancel.Click += (s, e) => Close();
            Controls.Add(_cancel);
            AcceptButton = _ok;
            CancelButton = _cancel;
            ActiveControl = _userId;
        }

        public event EventHandler<LoginEventArgs> DoLogin;

        /// <summary>
        /// Shows the auto sign-in check box.
        /// </summary>
        public bool SupportAutoSignin
        {
            get { return _supportAutoSignin; }
            set
            {
                _supportAutoSignin = value;
                _autoSignIn.Visible = value;
            }
        }

        public void SetUserId(string userId)
        {
            _userId.Text = userId ?? string.Empty;
            ActiveControl = _userId.Text.Length > 0 ? _password : _userId;
        }

        private void OnOk(object sender, EventArgs e)
        {
            string userId = _userId.Text.Trim();
            if (userId.Length == 0 || _password.Text.Length == 0)
            {
                ShowDetails("Enter your user id and password", false);
                ActiveControl = userId.Length == 0 ? _userId : _password;
                return;
            }
            EventHandler<LoginEventArgs> handler = DoLogin;
            if (handler != null)
            {
                handler(this, new LoginEventArgs(userId, Secret.FromString(_password.Text)));
            }
        }

        /// <summary>
        /// Sign-in is running: inputs are disabled.
        /// </summary>
        public void ShowProgress()
        {
            SetInputsEnabled(false);
            _details.ForeColor = SystemColors.ControlText;
            _details.Text = "Signing in...";
            Cursor = Cursors.WaitCursor;
        }

        /// <summary>
        /// Sign-in ended without success: inputs come back and the message is shown, in red for
        /// an authentication error.
        /// </summary>
        public void ShowDetails(string message, bool isAuthError)
        {
            SetInputsEnabled(true);
            Cursor = Cursors.Default;
            _details.ForeColor = isAuthError ? Color.Red : SystemColors.ControlText;
            _details.Text = message ?? string.Empty;
            if (isAuthError)
            {
                _password.SelectAll();
                ActiveControl = _password;
            }
        }

        /// <summary>
        /// Stores the entered user id and password as the login token, with auto sign-in when it
        /// is offered and checked.
        /// </summary>
        public void SaveUserToken()
        {
            new UserLoginToken(_userId.Text.Trim(), Secret.FromString(_password.Text), _autoSignIn.Checked && SupportAutoSignin).Save();
        }

        private void SetInputsEnabled(bool enabled)
        {
            _userId.Enabled = enabled;
            _password.Enabled = enabled;
            _autoSignIn.Enabled = enabled;
            _ok.Enabled = enabled;
        }
    }
}
