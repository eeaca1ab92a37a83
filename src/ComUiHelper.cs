/*
 * Runs dialogs and long tasks on the tray application's UI thread for COM calls that arrive on
 * other threads. Most helpers post a delegate through
 * SdxTrayApplicationContext.Current.AsyncOperation, block the calling thread on a ManualResetEvent
 * until the delegate signals, then rethrow any exception it captured. Results come back through
 * captured locals that are written before the event is set. Invoke is the shared form of this
 * post-and-wait pattern, which SignInUser uses; GetContainerOpener only builds an opener around
 * the same operation.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.Container;
using Obrabex.Sdx.Controls;
using Obrabex.Sdx.Controls.SharedUI;
using Obrabex.Sdx.ControlsLibrary;
using Obrabex.Sdx.ControlsLibrary.TaskDialog;
using Obrabex.Sdx.DemLibrary;
using Obrabex.Sdx.Project;
using Obrabex.Sdx.Project.Container;

using PackageRestrictionsDlg = Obrabex.Sdx.ControlsLibrary.PackageRestrictions;


namespace Obrabex.SystemTray {
    internal static class ComUiHelper {
        /// <summary>
        /// Button ids double as dialog results: SignInUser casts this id to DialogResult to tell
        /// which button closed the task dialog.
        /// </summary>
        internal const int SignInNowButtonId = 101;
        private const int SignInLaterButtonId = 102;

        /// <summary>
        /// The caller waits on the event until the wizard closes, so it must be a thread other than
        /// the one that runs the posted work; Cancel is returned unless ShowDialog sets another
        /// result.
        /// </summary>
        public static DialogResult ShowDemWizard (SDXProject project, DEMApplication demApp, IActiveDemResolver resolver, bool showDemSelectionOnly, IWin32Window parent) {
            var waitHandle = new ManualResetEvent(false);
            Exception error = null;
            var res = DialogResult.Cancel;
            var o = SdxTrayApplicationContext.Current.AsyncOperation;
            o.Post(_ => {
                try {
                    var f = new DemWizard(project, demApp, resolver);
                    f.StartPosition = FormStartPosition.CenterScreen;
                    f.ShowDemSelectionOnly = showDemSelectionOnly;
                    res = f.ShowDialog(parent);
                    f.Dispose();
                } catch(Exception e1) {
                    error = e1;
                } finally {
                    waitHandle.Set();
                }
    
            }, null);
            waitHandle.WaitOne();
            if (error != null) {
                // Throwing the captured exception from this thread starts its stack trace here,
                // not inside the dialog code.
                throw error;
            }
             
            return res;
        }
        
        /// <summary>Show the progress form while extracting a package</summary>
        public static void ExtractContainer(IContainerReader reader, string destFolder, IWin32Window parent) {
            // The caller is released only by the worker's Completed event, not when the posted
            // delegate returns, so it waits for the whole extraction.
            var waitHandle = new ManualResetEvent(false);
            Exception error = null;
 
            var o = SdxTrayApplicationContext.Current.AsyncOperation;
            
            o.Post(state => {
                // create new worker to allow only one thread to start the progress dialog
                using (var w = new SwitchProgressWorker()) {
                    // Clearing the event before the worker starts leaves Completed as the only
                    // thing that can release the waiting caller.
                    waitHandle.Reset();
                    w.DoWork += (o1, a1) => {
                        // create a wait handle, if we set this handle immediately returning it won't be possible to 
                        //   block the main thread that is handling the extraction
                        // if this handle is not set in 1 second, the progress dialog will be shown
                        var progressHandle = new ManualResetEvent(false);
                        try {
                            if (!Directory.Exists(destFolder)) {
                                // CreateDirectory builds every missing folder along the path, so a
                                // nested destination that does not exist yet is fine.
                                Directory.CreateDirectory(destFolder);
                            }

                            // wait one second before showing the dialog
                            if (!progressHandle.WaitOne(1000)) {
                                w.ShowProgressForm();
                                w.UpdateProgressText("Extracting files");
                            }
                            
                            
                            var extractor = new SDXExtractor();
                            extractor.Files = reader.Files;
                            // Starting from the root node writes the whole tree of reader.Files
                            // under destFolder.
                            extractor.ExtractNodes(new INode[] { reader.Files.RootNode }, destFolder, null);
                            
                        } catch (Exception e1) {
                            // Stored for the waiting caller, which rethrows it after Completed
                            // signals.
                            error = e1;
                        } finally {
                            progressHandle.Set(); // done
                        }
                    };
                    w.Completed += (o2, a2) => waitHandle.Set();
                    w.RunWorkerAsync(parent, state);
                }
            }, reader);
 
            
            waitHandle.WaitOne();
            //wait on handle in order for extraction to finish
            if (error != null) {
                throw error;
            }
        }
        
        /// <summary>
        /// get a TrayContainerOpener
        /// - allows progress form
        /// </summary>
        public static TrayContainerOpener GetContainerOpener() {
            // No dialog appears here; the opener shows its UI only once OpenContainer is called on
            // it.
            var a = SdxTrayApplicationContext.Current.AsyncOperation;
            return new TrayContainerOpener(a);
        }


        /// <summary>Display package restrictions dialog</summary>
        public static Com.PackageRestrictions GetRestrictions(string previous, IWin32Window parent) {
            var waitHandle = new ManualResetEvent(false);
            Exception error = null;
            var o = SdxTrayApplicationContext.Current.AsyncOperation;

            Com.PackageRestrictions r;
            // TryParse always assigns a new instance before checking the input, so r is never
            // null; on null or malformed input the dialog opens with whatever dates were read
            // before the failure. Example: "null&null&True" gives no dates and SecureAccessMode
            // true.
            Com.PackageRestrictions.TryParse(previous, out r);

            o.Post(_ => {
                try {
                    using (var f = new PackageRestrictionsDlg(r.NotBefore, r.NotAfter)) {
                        f.StartPosition = FormStartPosition.CenterScreen;
                        f.ShowInTaskbar = true;
                        // Dates change only on OK; on cancel the parsed values are returned as
                        // they were, and SecureAccessMode is passed through in both cases.
                        if (f.ShowDialog(parent) == DialogResult.OK) {
                            r.NotBefore = f.NotBefore;
                            r.NotAfter = f.NotAfter;
                        }
                    }
                   
                } catch(Exception e1) {
                    error = e1;
                } finally {
                    waitHandle.Set();
                }
            }, null);


            waitHandle.WaitOne();
            if (error != null) {
                throw error;
            }

            return r;
        }

        /// <summary>
        /// Sign in to the service. If the user is not signed in a dialog asks whether to sign in now.
        /// </summary>
        public static bool SignInUser(string userId, IWin32Window parent, bool anonymousSend) {
            if (SessionManager.IsUserSignedIn) {
                // If the user is already signed in then don't need to do anything
                return true;
            }
      
            var res = DialogResult.Cancel;
            var rc = false;


            // Invoke blocks until the task dialog closes, so res holds the chosen button once it
            // returns.
            Invoke(_ => {
                var d = new SdxTaskDialog(TaskDialogIcon.SwitchWizardShield, "Login Required", "You must sign in to Obrabex Switch before you can continue");
                d.Buttons.Add(new TaskDialogButton(SignInNowButtonId, "Sign in now"));
                // Whichever text this button shows, choosing it leaves the result false.
                d.Buttons.Add(new TaskDialogButton(SignInLaterButtonId, anonymousSend ? "Disable Switch for this message" : "Sign in to Switch later"));
                d.FormStartPosition = FormStartPosition.CenterScreen;
                d.UseCommandLinks = true;
                d.ShowInTaskbar = true;
                
                res = d.ShowDialog(parent);
            }, null);

            // sign in now
            if (res == (DialogResult)SignInNowButtonId) {
                // Success is read back from the session afterwards, so a cancelled or failed login
                // makes SignInUser return false.
                ForceLogin(userId, parent);
                rc = SessionManager.IsUserSignedIn;
            }

            return rc;
        }

        /// <summary>
        /// Signing out first, when allowed, makes the modal login start without the old session.
        /// </summary>
        private static void ForceLogin(string userId, IWin32Window parent) {
            // logout user first
            if (SessionManager.IsSignoutEnabled) {
                SessionManager.SignOut();
            }
            SdxTrayApplicationContext.Current.ShowLoginModal(userId, parent);
        }
        
        // dispatch and wait for response
        static void Invoke(Action<object> action, object argument) {
            var waitHandle = new ManualResetEvent(false);
            Exception error = null;
            var a = SdxTrayApplicationContext.Current.AsyncOperation;
            a.Post(_ => {
                try {
                    waitHandle.Reset();
                    action(argument);
                } catch(Exception e) {
                    Trace.WriteLine("[ComUiInvoker] Error");
                    Trace.WriteLine(e.ToString());
                    error = e;
                } finally {
                    waitHandle.Set();
                }
            },null);
            waitHandle.WaitOne();
            if (error != null) {
                throw error;
            }
        }
    }
}
