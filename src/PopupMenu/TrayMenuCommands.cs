/*
 * Maps each PopupCommandId to an action. The package, library and compose commands launch
 * sdxcreator.exe with a command-line switch, and Settings opens the account window through the
 * main form. Create account and help open addresses from the current AuthServerProfile. Sign-out
 * first checks whether sign-out is enabled. Launches go through Start with shell execution;
 * failures are logged with Trace and shown in a centred task dialog rather than thrown to the
 * caller. An id with no case does nothing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Obrabex.Sdx.ClientServer.CSLib;
using Obrabex.Sdx.ControlsLibrary.TaskDialog;
using Obrabex.SystemTray.Forms;
using Obrabex.SystemTray.Properties;

namespace Obrabex.SystemTray.PopupMenu
{
    /// <summary>
    /// Carries out a tray menu command: sign-in and sign-out, the creator program's pages, the
    /// account window, web pages and the about box.
    /// </summary>
    internal static class TrayMenuCommands
    {
        public static void ProcessCommand(PopupCommandId id)
        {
            switch (id)
            {
                case PopupCommandId.SignIn:
                    SdxTrayApplicationContext.Current.ShowLoginScreen(null, null);
                    break;
                case PopupCommandId.SignOut:
                    SignOut();
                    break;
                case PopupCommandId.CreatePackage:
                    StartCreator("/new");
                    break;
                case PopupCommandId.ManagePackage:
                    // The LibraryPage value is appended after "/library" with one space and passed
                    // as part of the creator's argument string.
                    StartCreator("/library " + LibraryPage.Sent);
                    break;
                case PopupCommandId.Transfers:
                    StartCreator("/library " + LibraryPage.Outbox);
                    break;
                case PopupCommandId.PendingRequests:
                    StartCreator("/library " + LibraryPage.Pending);
                    break;
                case PopupCommandId.ComposeMessage:
                    StartCreator("/compose");
                    break;
                case PopupCommandId.Settings:
                    Program.MainForm.ShowManageAccount();
                    break;
                case PopupCommandId.CreateAccount:
                    OpenPage(AuthServerProfile.Current.CreateAccountUrl);
                    break;
                case PopupCommandId.OnlineHelp:
                    OpenPage(AuthServerProfile.Current.HelpUrl);
                    break;
                case PopupCommandId.About:
                    ShowAbout();
                    break;
            }
        }

        /// <summary>
        /// The creator/viewer program beside the tray executable.
        /// </summary>
        private static string CreatorPath
        {
            // Built from the application base directory, so it does not depend on the current
            // working directory.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sdxcreator.exe"); }
        }

        private static void SignOut()
        {
            // When sign-out is disabled the user gets a warning and SessionManager.SignOut is not
            // called.
            if (!SessionManager.IsSignoutEnabled)
            {
                ShowDialog(new SdxTaskDialog(TaskDialogIcon.Warning, "Sign out disabled",
                    "Another program is using Obrabex Switch; close it and try again"));
                return;
            }
            SessionManager.SignOut();
        }

        /// <summary>
        /// Starts the creator without waiting for it.
        /// </summary>
        private static void StartCreator(string arguments)
        {
            string path = CreatorPath;
            try
            {
                // A launch failure, such as a missing executable, lands in the catch below. Its
                // dialog puts the full path and arguments in the expanded info.
                Start(new ProcessStartInfo(path, arguments));
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[TrayMenuCommands] Failed to start creator: " + ex);
                ShowDialog(new SdxTaskDialog(TaskDialogIcon.Error, "Could not start Obrabex Switch", ex.Message)
                {
                    ExpandedInfo = string.Format("Application Path: {0} {1}", path, arguments)
                });
            }
        }

        /// <summary>
        /// Opens the address in the user's browser; an empty address or a failure shows an error.
        /// </summary>
        private static void OpenPage(string address)
        {
            try
            {
                // A null or empty address is thrown on purpose, so it takes the same logging and
                // dialog path as a failed launch.
                if (string.IsNullOrEmpty(address))
                {
                    throw new InvalidOperationException("No address is set for this page.");
                }
                // Start turns on shell execution, so a web address opens in the system's default
                // handler instead of being run as a program.
                Start(new ProcessStartInfo(address));
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[TrayMenuCommands] Failed to open " + address + ": " + ex.Message);
                ShowDialog(new SdxTaskDialog(TaskDialogIcon.Error, "Could not open page", ex.Message)
                {
                    ExpandedInfo = "Address: " + address
                });
            }
        }

        private static void Start(ProcessStartInfo info)
        {
            // Shell execution is needed to open addresses. Process.Start can return null when no
            // new process is started, hence the null check.
            info.UseShellExecute = true;
            Process process = Process.Start(info);
            if (process != null)
            {
                // Disposing only releases this process's handle; the launched program keeps
                // running.
                process.Dispose();
            }
        }

        private static void ShowAbout()
        {
            // The version shown comes from the executing assembly's metadata, not from a resource
            // string.
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            ShowDialog(new SdxTaskDialog(TaskDialogIcon.Information, Resources.AboutProductName,
                string.Format("{0}\nVersion {1}", Resources.AboutProductName, version)));
        }

        private static void ShowDialog(SdxTaskDialog dialog)
        {
            // ShowDialog is modal, so the menu command does not return until the dialog is closed.
            dialog.FormStartPosition = FormStartPosition.CenterScreen;
            dialog.ShowDialog();
        }
    }
}
