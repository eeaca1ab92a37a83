/*
 * Builds a borderless popup of link labels that matches the session's sign-in state and records
 * which link was picked. The constructor adds no links, so Populate must run before each showing.
 * Populate clears both panels, resets CommandId, adds links through AddCommand and then sizes the
 * form with FitToContent. A link click goes to Choose; Escape or losing focus goes to Dismiss.
 * Both set DialogResult, and they call Close only when the form is not modal, because a modal
 * dialog ends once DialogResult is set.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Obrabex.Sdx.Common;
using Obrabex.Sdx.Controls;
using Obrabex.SystemTray.Forms;

namespace Obrabex.SystemTray.PopupMenu
{
    /// <summary>
    /// The custom tray menu: a borderless panel of links for the current sign-in state. Picking a
    /// link closes it with that CommandId; Escape or clicking elsewhere closes it with None.
    /// </summary>
    internal class SdxTrayPopupForm : Form
    {
        /// <summary>
        /// The smallest client width in pixels, before the 2-pixel border is added; FitToContent
        /// only ever widens from here.
        /// </summary>
        private const int MinimumWidth = 220;
        private readonly HeaderedPanel _frame;
        private readonly FlowLayoutPanel _list;
        private readonly CenterAlignPanel _bottom;
        /// <summary>
        /// Set on the first activation, so a deactivation that comes before the form has ever been
        /// active does not dismiss it.
        /// </summary>
        private bool _activated;

        public SdxTrayPopupForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            ShowIcon = false;
            KeyPreview = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.White;
            Text = "Obrabex Switch";

            _frame = new HeaderedPanel
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                HeaderColor = Color.SteelBlue,
                Padding = new Padding(10, 6, 10, 4),
                Font = new Font("Arial", 9F, FontStyle.Bold)
            };
            _list = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            // FitToContent adds this fixed 26-pixel height as-is, so changing it here changes the
            // form's height too.
            _bottom = new CenterAlignPanel { Dock = DockStyle.Bottom, Height = 26, VerticalAlignment = VerticalAlignment.Middle };
            // The bottom row is added last so that it docks first and the list fills what is left.
            _frame.Controls.Add(_list);
            _frame.Controls.Add(_bottom);
            Controls.Add(_frame);
        }

        /// <summary>
        /// The command picked; None until a link is clicked.
        /// </summary>
        public PopupCommandId CommandId { get; private set; }

        /// <summary>
        /// Fills the menu for the current state and sizes the form to it.
        /// </summary>
        public void Populate()
        {
            // Clearing both panels lets the same form be populated again without duplicating
            // links.
            _list.Controls.Clear();
            _bottom.Controls.Clear();
            // Reset so that a pick from an earlier showing does not carry over.
            CommandId = PopupCommandId.None;

            if (SessionManager.IsUserSignedIn)
            {
                var session = SessionManager.Current;
                _frame.HeaderText = "Signed in as " + session.UserAccountInformation.UserPrincipalName;
                if (session.ConnectionType == ConnectionType.Offline)
                {
                    _list.Controls.Add(new Label { Text = "Offline mode", AutoSize = true, Font = new Font("Arial", 9F, FontStyle.Italic), ForeColor = Color.DarkOrange, Margin = new Padding(0, 2, 0, 4) });
                }
                AddCommand(_list, PopupCommandId.CreatePackage, "Create package");
                AddCommand(_list, PopupCommandId.ManagePackage, "My packages");
                AddCommand(_list, PopupCommandId.Transfers, "Transfers");
                // The count is read once, at populate time, so the label does not change while the
                // menu is open.
                AddCommand(_list, PopupCommandId.PendingRequests, string.Format("Pending requests ({0})", session.PendingRequestCount));
                AddCommand(_list, PopupCommandId.ComposeMessage, "Compose message");
                AddCommand(_list, PopupCommandId.Settings, "Settings");
                AddCommand(_list, PopupCommandId.OnlineHelp, "Online help");
                AddCommand(_bottom, PopupCommandId.SignOut, "Sign out");
            }
            else
            {
                _frame.HeaderText = "You are signed out";
                AddCommand(_list, PopupCommandId.CreateAccount, "Create account");
                AddCommand(_list, PopupCommandId.OnlineHelp, "Online help");
                AddCommand(_bottom, PopupCommandId.SignIn, "Sign in");
            }
            // About is added in both states, so the bottom row always holds two links.
            AddCommand(_bottom, PopupCommandId.About, "About");
            FitToContent();
        }

        private void AddCommand(Control parent, PopupCommandId id, string text)
        {
            LinkLabel link = new LinkLabel
            {
                Text = text,
                Tag = id,
                AutoSize = true,
                Font = new Font("Arial", 9F),
                LinkColor = Color.SteelBlue,
                ActiveLinkColor = Color.SteelBlue,
                LinkBehavior = LinkBehavior.HoverUnderline,
                Margin = new Padding(parent == _list ? 0 : 8, 2, parent == _list ? 0 : 8, 2)
            };
            // The lambda captures id, so each link reports its own command.
            link.LinkClicked += (o, a) => Choose(id);
            parent.Controls.Add(link);
        }

        /// <summary>
        /// Width fits the widest line (header, link or bottom row); height stacks the header, the
        /// links and the bottom row.
        /// </summary>
        private void FitToContent()
        {
            int width = MinimumWidth;
            int height = 0;
            foreach (Control c in _list.Controls)
            {
                Size s = c.GetPreferredSize(Size.Empty);
                // Example: a link 150 wide with no margin, plus frame padding 10+10, gives 170;
                // that is under 220, so width stays 220.
                width = Math.Max(width, s.Width + c.Margin.Horizontal + _frame.Padding.Horizontal);
                height += s.Height + c.Margin.Vertical;
            }
            int row = 0;
            foreach (Control c in _bottom.Controls)
            {
                // Bottom-row links sit side by side, so their widths add up. Example: 45+16 and
                // 40+16 give 117, and with padding 20 that is 137, which is still under the
                // minimum.
                row += c.GetPreferredSize(Size.Empty).Width + c.Margin.Horizontal;
            }
            width = Math.Max(width, row + _frame.Padding.Horizontal);
            // The header is measured in the frame's bold font, with 16 pixels of slack.
            width = Math.Max(width, TextRenderer.MeasureText(_frame.HeaderText, _frame.Font).Width + 16);
            // 2 for the frame's border line on each side.
            ClientSize = new Size(width + 2, _frame.HeaderHeight + _frame.Padding.Vertical + height + _list.Padding.Vertical + _bottom.Height + 2);
        }

        private void Choose(PopupCommandId id)
        {
            CommandId = id;
            DialogResult = DialogResult.OK;
            // Under ShowDialog, setting DialogResult already ends the modal loop, so Close is
            // needed only after Show.
            if (!Modal)
            {
                Close();
            }
        }

        private void Dismiss()
        {
            CommandId = PopupCommandId.None;
            DialogResult = DialogResult.Cancel;
            if (!Modal)
            {
                Close();
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // KeyPreview lets the form see Escape even when a link has focus; marking it handled
            // keeps the key from going further.
            if (e.KeyCode == Keys.Escape)
            {
                e.Handled = true;
                Dismiss();
            }
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            _activated = true;
        }

        /// <summary>
        /// Clicking anywhere else closes the menu, once it has been active and nothing was picked.
        /// </summary>
        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            // The DialogResult check keeps the deactivation that follows a pick from calling
            // Dismiss and wiping the chosen CommandId.
            if (_activated && Visible && DialogResult == DialogResult.None)
            {
                Dismiss();
            }
        }
    }
}
