/*
 * Builds a fixed dialog with a headered greeting above two centred buttons. Sign in opens the
 * tray's login screen with this form as its second argument. Create account goes through
 * TrayMenuCommands.ProcessCommand, which opens the account-creation address from the current
 * server profile. OnLoad and OnFormClosed set and clear Program.ShowingWelcome around the form's
 * lifetime.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Obrabex.Sdx.Controls;
using Obrabex.SystemTray.PopupMenu;

namespace Obrabex.SystemTray.Forms
{
    /// <summary>
    /// First-run greeting with the two ways in: sign in, or create an account. Program.ShowingWelcome
    /// is true while it is open.
    /// </summary>
    internal class WelcomeScreen : Form
    {
        public WelcomeScreen()
        {
            Text = "Obrabex Switch";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            ClientSize = new Size(420, 200);
            BackColor = Color.White;

            HeaderedPanel panel = new HeaderedPanel
            {
                Dock = DockStyle.Fill,
                HeaderText = "Welcome to Obrabex Switch",
                HeaderColor = Color.SteelBlue,
                HeaderHeight = 32,
                Padding = new Padding(16, 12, 16, 10),
                Font = new Font("Arial", 11F, FontStyle.Bold)
            };
            Label greeting = new Label
            {
                Dock = DockStyle.Fill,
                Font = new Font("Arial", 9F),
                Text = "Obrabex Switch exchanges your files securely as encrypted packages. "
                       + "Sign in with your account to start, or create a new account."
            };
            CenterAlignPanel actions = new CenterAlignPanel
            {
                Dock = DockStyle.Bottom,
                Height = 36,
                VerticalAlignment = VerticalAlignment.Middle
            };
            // Each button stores its PopupCommandId in Tag. The click handler is passed in
            // separately, so Tag only labels the button.
            actions.Controls.Add(NewAction("Sign in", PopupCommandId.SignIn, (o, a) => SdxTrayApplicationContext.Current.ShowLoginScreen(null, this)));
            actions.Controls.Add(NewAction("Create account", PopupCommandId.CreateAccount, (o, a) => TrayMenuCommands.ProcessCommand(PopupCommandId.CreateAccount)));
            panel.Controls.Add(greeting);
            panel.Controls.Add(actions);
            Controls.Add(panel);
        }

        /// <summary>
        /// AutoSize lets long captions widen the button, while MinimumSize keeps short ones at
        /// least 110x28.
        /// </summary>
        private static Button NewAction(string text, PopupCommandId id, EventHandler click)
        {
            Button button = new Button
            {
                Text = text,
                Tag = id,
                AutoSize = true,
                Font = new Font("Arial", 9F),
                Margin = new Padding(6, 0, 6, 0),
                MinimumSize = new Size(110, 28)
            };
            button.Click += click;
            return button;
        }

        protected override void OnLoad(EventArgs e)
        {
            // Set before base.OnLoad, so any Load handler already sees the flag as true.
            Program.ShowingWelcome = true;
            base.OnLoad(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // FormClosed fires however the form is closed, so the flag is cleared on every way
            // out.
            Program.ShowingWelcome = false;
            base.OnFormClosed(e);
        }
    }
}
