/*
 * Runs the tray side of the application from a hidden, off-screen form that owns the notification
 * icon. OnLoad creates the popup manager, subscribes to session changes, may start an automatic
 * sign-in on a pool thread, draws the signed-out icon and registers for autorun notices about
 * inserted optical media. Clicks on the icon open either a custom popup or a standard context
 * menu, and the chosen command goes to TrayMenuCommands. Session and scheduler events keep the
 * icon image, overlay, animation and tooltip in step with the signed-in state. UpdateTrayIcon
 * serializes its icon changes through a private lock.
 */
using System;
using System.Windows.Forms;
using Obrabex.Sdx;
using Obrabex.Sdx.Common;
using Obrabex.Sdx.Controls;
using Obrabex.Sdx.ControlsLibrary.TaskDialog;
using Obrabex.SystemTray.PopupMenu;
using Obrabex.SystemTray.Properties;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;

namespace Obrabex.SystemTray.Forms
{
    internal class HiddenForm : Form
    {
        /// <summary>
        /// Created in OnLoad and disposed in Dispose; its AutoRun event drives PromptOpenContainer.
        /// </summary>
        private QueryAutoRun _autoRunHandler;
        /// <summary>
        /// Guards UpdateTrayIcon so that two updates cannot interleave their image, overlay and
        /// tooltip changes.
        /// </summary>
        private readonly object _trayIconLock = new object();
        /// <summary>
        /// Holds the single open account window, or null when none is open; ManageAccountsDisposed
        /// resets it to null.
        /// </summary>
        private ManageAccount _manageAccounts;
        private IContainer components;
        private SdxNotifyIcon sdxNotifyIcon;

        public HiddenForm()
        {
            InitializeComponent();
        }

        private void QueryAutoRunHandler(object sender, QueryAutoRunEventArgs e)
        {
            PromptOpenContainer(e.Path);
        }

        /// <summary>
        /// Takes an object so it can also be used as a thread-pool or timer callback; state must be
        /// the path string, or the cast fails.
        /// </summary>
        private void PromptOpenContainer(object state)
        {
            string path = (string)state;

            SdxTaskDialog dlg = new SdxTaskDialog();
            dlg.Icon = TaskDialogIcon.CpApp;
            dlg.Title = "Switch Optical Media";
            dlg.Content = "You have inserted optical media with securely encrypted data.";
            dlg.Buttons.Add(new TaskDialogButton((int)DialogResult.OK, "View contents now"));
            dlg.Buttons.Add(new TaskDialogButton((int)DialogResult.Cancel, "Close the window"));
            dlg.FormStartPosition = FormStartPosition.CenterScreen;
            dlg.UseCommandLinks = true;
            // Modal: nothing below runs until the user picks a command link or closes the dialog.
            dlg.ShowDialog(this);

            if (dlg.TaskDialogResult == (int)DialogResult.OK)
            {
                // BaseDirectory does not always end with a directory separator (a test host's does not).
                var appPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sdxcreator.exe");

                try
                {
                    // The media path is passed as the whole argument string to the creator
                    // executable that sits beside this assembly.
                    Process.Start(appPath, path);
                }
                catch (Win32Exception ex)
                {
                    Trace.WriteLine("[AutoRunHandler] Failed to start creator");
                    Trace.WriteLine(ex.ToString());

                    var errorDialog = new SdxTaskDialog(TaskDialogIcon.CpAppError, "Failed to start viewer")
                    {
                        Content = "There was a problem launching the Obrabex Switch package viewer",
                        ExpandedInfo = string.Format("Application Path: {0}\n\n{1}", appPath, ex.Message),
                        FormStartPosition = FormStartPosition.CenterScreen
                    };

                    errorDialog.ShowDialog(this);
                }
            }
        }

        /// <summary>
        /// With the custom UI the popup is placed beside the taskbar edge where the icon sits. With
        /// the standard UI setting the work goes to ShowContextTrayMenu instead.
        /// </summary>
        private void ShowPopupMenu()
        {
            if (SdxUserSettings.UseStandardTrayUI)
            {
                ShowContextTrayMenu();
                return;
            }

            //  Don't show tooltips while popup form is visible
            sdxNotifyIcon.ToolTipEnabled = false;

            try
            {
                using (SdxTrayPopupForm popup = new SdxTrayPopupForm())
                {
                    // Populate comes before positioning because the location below depends on the
                    // popup's final Width and Height.
                    popup.Populate();

                    Point menuLocation = new Point();
                    Screen screen = sdxNotifyIcon.Screen;
                    int mouseX = Cursor.Position.X;

                    switch (sdxNotifyIcon.Position)
                    {
                        case SdxNotifyIcon.TaskBarPosition.Bottom:
                            // The cursor falls a third of the way in from the popup's left edge.
                            // For example, mouseX 1000 and a 300-wide popup give X 900; if the
                            // working area ends at 1100, 900 + 300 overflows, so X becomes 1100 -
                            // 300 - 5 = 795.
                            menuLocation.X = (mouseX - (popup.Width / 3));
                            if(menuLocation.X + popup.Width > screen.WorkingArea.Right)
                            {
                                menuLocation.X = screen.WorkingArea.Right - popup.Width - 5;
                            }
                            // Bottom edge sits 5 pixels above the working area, just over the
                            // taskbar.
                            menuLocation.Y = screen.WorkingArea.Bottom - popup.Height - 5;
                            break;

                        case SdxNotifyIcon.TaskBarPosition.Left:
                            menuLocation.X = screen.WorkingArea.Left + 2 /*align with the edge*/;
                            // The popup's bottom edge sits at the cursor height, so it opens
                            // upward from the pointer.
                            menuLocation.Y = Control.MousePosition.Y - (popup.Height);
                            break;

                        case SdxNotifyIcon.TaskBarPosition.Right:
                            menuLocation.X = screen.WorkingArea.Right - popup.Width - 2 /*align with the edge*/;
                            menuLocation.Y = Control.MousePosition.Y - (popup.Height);
                            break;

                        case SdxNotifyIcon.TaskBarPosition.Top:
                            menuLocation.X = screen.WorkingArea.Right - popup.Width;
                            // Uses the primary screen's working area top plus the taskbar height,
                            // not the icon's own screen.
                            menuLocation.Y = Screen.PrimaryScreen.WorkingArea.Top + sdxNotifyIcon.TaskBarSize.Height;
                            break;
                    }

                    popup.StartPosition = FormStartPosition.Manual;
                    popup.TopMost = true;
                    popup.Location = menuLocation;
                    
                    // Blocks until the popup closes; CommandId then holds whatever the user picked
                    // and is passed on to TrayMenuCommands.
                    popup.ShowDialog();

                    TrayMenuCommands.ProcessCommand(popup.CommandId);
                }
            }
            catch (Exception ex)
            {
                var dlg = new SdxTaskDialog(TaskDialogIcon.CpAppError, "Error open tray menu")
                {
                    Content = ex.Message,
                    FormStartPosition = FormStartPosition.CenterScreen
                };

                dlg.ShowDialog(this);
            }

            //  Re-enable tooltips
            sdxNotifyIcon.ToolTipEnabled = true;
        }

        //  Shows the standard looking context menu, used when the
        //  standard tray UI setting is enabled.
        private void ShowContextTrayMenu()
        {
            // The items depend on SessionManager.IsUserSignedIn at the moment of the click; each
            // item passes a fixed PopupCommandId to TrayMenuCommands.
            ContextMenuStrip menu = new ContextMenuStrip
                                        {
                                            Renderer = new TrayMenuStripRenderer()
                                        };

            if (SessionManager.IsUserSignedIn)
            {
                menu.Items.Add("Create Package", Resources.package_new, (o, a) => TrayMenuCommands.ProcessCommand(PopupCommandId.CreatePackage));

                menu.Items.Add("My Packages", Resources.package_view, (o, a) => TrayMenuCommands.ProcessCommand(PopupCommandId.ManagePackage));

                //  Add seperator
                menu.Items.Add(new ToolStripSeparator());

                // Settings menu item
                menu.Items.Add("Settings", Resources.gears_preferences, (o, a) => TrayMenuCommands.ProcessCommand(PopupCommandId.Settings));

                // User account tool strip menu item
                menu.Items.Add("Sign out", Resources.user1_into, (o, a) => TrayMenuCommands.ProcessCommand(PopupCommandId.SignOut));

                //  Add seperator
                menu.Items.Add(new ToolStripSeparator());

                //  Add About menu item
                menu.Items.Add("About", Resources.about, (o, a) => TrayMenuCommands.ProcessCommand(PopupCommandId.About));
            }
            else
            {
                menu.Items.Add("Sign in", Resources.user1_into, (o, a) => TrayMenuCommands.ProcessCommand(PopupCommandId.SignIn));
                menu.Items.Add("Create account", Resources.user1_new, (o, a) => TrayMenuCommands.ProcessCommand(PopupCommandId.CreateAccount));
            }

            sdxNotifyIcon.ShowMenu(menu);
        }

        /// <summary>
        /// Callable from any thread: BeginInvoke queues the work on the form's thread and returns
        /// at once. It needs the form's handle to exist.
        /// </summary>
        public void ShowManageAccount()
        {
            BeginInvoke(new MethodInvoker(DisplayManageAccounts), null);
        }

        /// <summary>
        /// Keeps at most one account window: a second request only brings the existing window to
        /// the front.
        /// </summary>
        private void DisplayManageAccounts()
        {
            if (_manageAccounts == null)
            {
                _manageAccounts = new ManageAccount { StartPosition = FormStartPosition.CenterScreen };
                // Disposal clears the field, so the next request after the window closes creates a
                // fresh one.
                _manageAccounts.Disposed += ManageAccountsDisposed;
                _manageAccounts.StartPosition = FormStartPosition.CenterScreen;
                _manageAccounts.Show();
            }
            else
            {
                _manageAccounts.Activate();
            }
        }

        private void ManageAccountsDisposed(object sender, EventArgs e)
        {
            _manageAccounts = null;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Created before the auto sign-in is queued, because the failure path of DoAutoSignIn
            // uses PopupFormManager.Current.
            PopupFormManager.CreateInstance();

            // Keeps the form as a hidden host for the icon and for BeginInvoke/Invoke, never as a
            // visible window.
            TopLevel = false;
            Visible = false;

            // Subscribed before the sign-in is queued, so a session change raised by that sign-in
            // is not missed.
            SessionManager.SessionChanged += SessionManager_SessionChanged;

            var loginToken = UserLoginToken.Load();

            if (loginToken != null && loginToken.AutoSignIn)
            {
                // Sign-in runs on a pool thread so that loading the form does not wait on it.
                ThreadPool.QueueUserWorkItem(o => DoAutoSignIn(loginToken));
            }

            // Null arguments select the signed-out image and tooltip as the starting state.
            UpdateTrayIcon(null);

            if (!SdxUserSettings.UseStandardTrayUI)
            {
                // The custom tooltip form is attached only when the standard tray UI is off;
                // UpdateToolTipText removes it again if the setting is on later.
                sdxNotifyIcon.ToolTipForm = new NotifyIconToolTipForm { ShowInTaskbar = false };
            }

            _autoRunHandler = new QueryAutoRun();
            _autoRunHandler.AutoRun += QueryAutoRunHandler;
        }

        /// <summary>
        /// Text is applied only in standard mode; otherwise the message is dropped, because the
        /// custom tooltip form reads the session state itself.
        /// </summary>
        private void UpdateToolTipText(string message)
        {
            if (SdxUserSettings.UseStandardTrayUI)
            {
                if (sdxNotifyIcon.ToolTipForm != null)
                {
                    //  Close the tooltip form if the user is using the 
                    //  standard tooltip method.
                    sdxNotifyIcon.ToolTipForm.Close();
                    sdxNotifyIcon.ToolTipForm = null;
                }

                sdxNotifyIcon.ToolTipText = message;
            }
        }

        /// <summary>
        /// Runs on a pool thread, so every exception is caught here; an unhandled exception on a
        /// pool thread would end the process.
        /// </summary>
        private void DoAutoSignIn(UserLoginToken token)
        {
            try
            {
                Trace.WriteLine("[Auto sign in started]");
                SessionManager.SignIn(token.Username, token.GetPassword());
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Auto Sign in failed");
                Trace.WriteLine(ex.ToString());

                PopupFormManager.Current.ShowStandardPopup(
                    PopupFormType.Error,
                    "Auto sign in failed"
                    );
            }
        }

        /// <summary>
        /// May be raised off the UI thread (for example by the automatic sign-in), so the icon
        /// update goes through Invoke, which also makes the raiser wait until it finishes.
        /// </summary>
        private void SessionManager_SessionChanged(object sender, SessionChangeEventArgs e)
        {
            if(e.IsUserSignedIn)
            {
                // Start/stop tray animation
                SessionManager.Scheduler.TaskStarted += (o, a) => UpdateTrayAnimation();
                SessionManager.Scheduler.TaskCompleted += (o, a) => UpdateTrayAnimation();
                SessionManager.Scheduler.TaskRemoved += (o, a) => UpdateTrayAnimation();
            }
            Invoke(new MethodInvoker(() => UpdateTrayIcon(e)));
        }

        private void trayIcon_MouseClick(object sender, MouseEventArgs e)
        {
            ShowPopupMenu();
        }


        /// <summary>
        /// Each running-tasks check starts a new 20-frame-per-second animation cut from a strip of
        /// 16×16 frames. When no tasks are running, the static signed-in image is shown instead.
        /// </summary>
        private void UpdateTrayAnimation()
        {
            // Scheduler can be null, for example when no session exists, so nothing is updated
            // then.
            if(SessionManager.Scheduler == null)
            {
                return;
            }

            if (SessionManager.Scheduler.HasRunningTasks)
            {
                TrayAnimation anim = new TrayAnimation();
                anim.FramesPerSecond = 20;
                anim.Frames.ImageSize = new Size(16, 16);
                anim.Frames.Images.AddStrip(Resources.SpinningTrayStrip);
                anim.Frames.ColorDepth = ColorDepth.Depth32Bit;
                sdxNotifyIcon.StartAnimation(anim);
            }
            else
            {
                sdxNotifyIcon.Image = Resources.SignedIn;
            }

            // Overlay warning sign if tasks have failed
            if (SessionManager.Scheduler.HasFailedTasks)
            {
                sdxNotifyIcon.OverlayImage = Resources.warning_overlay;
            }
            else
            {
                sdxNotifyIcon.OverlayImage = null;
            }
        }

        private void UpdateTrayIcon(SessionChangeEventArgs args)
        {
            lock (_trayIconLock)
            {
                try
                {
                    // Only an event that reports a signed-in user shows the signed-in state; null
                    // args, as passed from OnLoad, always show signed-out.
                    if ((args != null) && args.IsUserSignedIn)
                    {
                        UpdateToolTipText("Signed in as " + SessionManager.Current.UserAccountInformation.UserPrincipalName);
                        sdxNotifyIcon.Image = Resources.SignedIn;
                        sdxNotifyIcon.OverlayImage = SessionManager.Scheduler.HasFailedTasks ? Resources.warning_overlay : null;
                    }
                    else
                    {
                        sdxNotifyIcon.Image = Resources.SignedOut;
                        sdxNotifyIcon.OverlayImage = null;
                        UpdateToolTipText("You are signed out");
                    }
                }
                catch (Exception ex)
                {
                    // These fatal exceptions are rethrown; any other error only writes a trace
                    // entry, so a failed icon update never stops the caller.
                    if ((ex is StackOverflowException) || (ex is System.Threading.ThreadAbortException) || (ex is OutOfMemoryException))
                        throw;

                    Trace.WriteLine("[SystemTray::UpdateTrayIcon] Error updating tray");
                    Trace.WriteLine(ex.ToString());
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();

                // The autorun handler is disposed alongside the designer components, inside the
                // same disposing check.
                if (_autoRunHandler != null)
                {
                    _autoRunHandler.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Places the form 10×10 at (-100, -100) with no border, taskbar entry or icon, so it stays
        /// off-screen. Clicks on both the tray icon and the form itself go to trayIcon_MouseClick.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            sdxNotifyIcon = new SdxNotifyIcon(components);
            SuspendLayout();
            // 
            // sdxNotifyIcon
            // 
            sdxNotifyIcon.Icon = null;
            sdxNotifyIcon.OverlayImage = null;
            sdxNotifyIcon.ToolTipEnabled = true;
            sdxNotifyIcon.ToolTipForm = null;
            sdxNotifyIcon.Visible = true;
            sdxNotifyIcon.MouseClick += trayIcon_MouseClick;
            // 
            // HiddenForm
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(10, 10);
            ControlBox = false;
            Cursor = Cursors.AppStarting;
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.None;
            Location = new Point(-100, -100);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "HiddenForm";
            ShowIcon = false;
            ShowInTaskbar = false;
            SizeGripStyle = SizeGripStyle.Hide;
            StartPosition = FormStartPosition.Manual;
            TransparencyKey = SystemColors.Control;
            MouseClick += trayIcon_MouseClick;
            ResumeLayout(false);

        }
    }
}
