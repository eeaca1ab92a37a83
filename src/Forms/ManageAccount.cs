/*
 * Builds a fixed-size account dialog: a headered panel holding a two-column table of caption and
 * value labels, above a centred Close button. The rows are filled once, in the constructor, from
 * SessionManager. A sign-in or sign-out while the window is open is not reflected until a new
 * instance is made. With nobody signed in, a single "Not signed in" row takes the place of the
 * account rows.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Obrabex.Sdx.Common;

namespace Obrabex.SystemTray.Forms
{
    /// <summary>
    /// The Settings window: the signed-in account and its connection state, read when it opens.
    /// </summary>
    internal class ManageAccount : Form
    {
        private readonly TableLayoutPanel _details;

        public ManageAccount()
        {
            Text = "Obrabex Switch - Account";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            ClientSize = new Size(400, 200);
            BackColor = Color.White;

            HeaderedPanel panel = new HeaderedPanel
            {
                Dock = DockStyle.Fill,
                HeaderText = "Your account",
                HeaderColor = Color.SteelBlue,
                Padding = new Padding(12, 10, 12, 8),
                Font = new Font("Arial", 9.75F, FontStyle.Bold)
            };
            // Two columns, so each AddRow call's pair of labels fills one row left to right. The
            // caption column auto-sizes to the widest caption and the value column takes the
            // remaining width.
            _details = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Font = new Font("Arial", 9F) };
            _details.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _details.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            Button close = new Button { Text = "Close", Font = new Font("Arial", 9F), Size = new Size(90, 28), DialogResult = DialogResult.Cancel };
            close.Click += (o, a) => Close();
            CenterAlignPanel buttons = new CenterAlignPanel { Dock = DockStyle.Bottom, Height = 32 };
            buttons.Controls.Add(close);
            panel.Controls.Add(_details);
            panel.Controls.Add(buttons);
            Controls.Add(panel);
            // Together with the button's DialogResult.Cancel, this lets Esc close the dialog as
            // well as a click on Close.
            CancelButton = close;

            if (SessionManager.IsUserSignedIn)
            {
                var account = SessionManager.Current.UserAccountInformation;
                // The display name may carry HTML tags, which are stripped before it is shown as
                // plain label text.
                AddRow("Name:", CommonToolBox.StripHtmlTags(account.DisplayName));
                AddRow("Signed in as:", account.UserPrincipalName);
                AddRow("Organisation:", account.OrganizationId.ToString());
                AddRow("Connection:", SessionManager.Current.ConnectionType.ToString());
            }
            else
            {
                AddRow("Not signed in", string.Empty);
            }
        }

        private void AddRow(string caption, string value)
        {
            _details.Controls.Add(new Label { Text = caption, AutoSize = true, Margin = new Padding(0, 4, 8, 4) });
            // A null value becomes an empty label, so the row still keeps its two cells.
            _details.Controls.Add(new Label { Text = value ?? string.Empty, AutoSize = true, Margin = new Padding(0, 4, 0, 4) });
        }
    }
}
