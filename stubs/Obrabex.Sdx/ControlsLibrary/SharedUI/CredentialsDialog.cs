// Stand-in for the maker's Obrabex.Sdx.ControlsLibrary.SharedUI.CredentialsDialog: asks for the user name and password of a server, in a plain modal form instead of the Windows credential prompt.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Obrabex.Sdx.ControlsLibrary.SharedUI
{
    public class CredentialsDialog
    {
        private readonly Uri _target;

        public CredentialsDialog(Uri target)
        {
            _target = target;
        }

        /// <summary>
        /// The user name without domain; set before prompting to prefill it.
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// The part before "\" of the name entered, or null.
        /// </summary>
        public string Domain { get; private set; }

        public string Password { get; private set; }

        /// <summary>
        /// Shows "Connect to target" modally; throws OperationCanceledException when cancelled.
        /// </summary>
        public void PromptForCredentials(IntPtr owner)
        {
            string target = _target == null ? "server" : (string.IsNullOrEmpty(_target.Host) ? _target.ToString() : _target.Host);
            using (var form = new Form())
            {
                form.Text = "Connect to " + target;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.ShowIcon = false;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.ClientSize = new Size(340, 150);
                form.Controls.Add(new Label { Text = "Connecting to " + (_target == null ? target : _target.ToString()), Bounds = new Rectangle(12, 12, 316, 20) });
                form.Controls.Add(new Label { Text = "User name:", Bounds = new Rectangle(12, 44, 80, 20), TextAlign = ContentAlignment.MiddleLeft });
                var user = new TextBox { Name = "UserName", Bounds = new Rectangle(96, 44, 232, 20) };
                user.Text = string.IsNullOrEmpty(Domain) ? Username ?? string.Empty : Domain + "\\" + Username;
                form.Controls.Add(user);
                form.Controls.Add(new Label { Text = "Password:", Bounds = new Rectangle(12, 74, 80, 20), TextAlign = ContentAlignment.MiddleLeft });
                var password = new TextBox { Name = "Password", Bounds = new Rectangle(96, 74, 232, 20), UseSystemPasswordChar = true };
                form.Controls.Add(password);
                var ok = new Button { Name = "OK", Text = "OK", Bounds = new Rectangle(172, 112, 75, 26), DialogResult = DialogResult.OK };
                var cancel = new Button { Name = "Cancel", Text = "Cancel", Bounds = new Rectangle(253, 112, 75, 26), DialogResult = DialogResult.Cancel };
                form.Controls.Add(ok);
                form.Controls.Add(cancel);
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                form.ActiveControl = user.Text.Length > 0 ? password : user;

                Control ownerControl = owner == IntPtr.Zero ? null : Control.FromHandle(owner);
                Form ownerForm = ownerControl == null ? null : ownerControl.FindForm();
                if (form.ShowDialog(ownerForm != null && ownerForm.Visible ? ownerForm : null) != DialogResult.OK)
                {
                    throw new OperationCanceledException("The credentials prompt was cancelled.");
                }

                string name = user.Text.Trim();
                int slash = name.IndexOf('\\');
                Domain = slash >= 0 ? name.Substring(0, slash) : null;
                Username = slash >= 0 ? name.Substring(slash + 1) : name;
                Password = password.Text;
            }
        }
    }
}
