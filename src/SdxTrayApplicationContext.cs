/*
 * Runs the system tray process. The constructor creates a session-scoped mutex, installs exception
 * logging, initialises crypto, wires the tray service factory and builds a DCOM server, then
 * publishes itself as Current. StartApplication must run next: it refuses a second instance,
 * creates a hidden main form and captures an AsyncOperation that Post uses to marshal work onto
 * the UI thread. SingleInstanceForm and LoginFormInstance rely on that Post to keep at most one
 * window of a kind open, and run sign-in on a background worker. TrayContainerOpener blocks its
 * caller while a container open runs through a posted callback and reports back by signalling an
 * event.
 */
using System;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Threading;
using System.Windows.Forms;
using Obrabex.Common.Crypto;
using Obrabex.Common.Diagnostics;
using Obrabex.Sdx.Common;
using Obrabex.SystemTray.Forms;
using Obrabex.SystemTray.Ipc;

namespace Obrabex.SystemTray
{
    internal class SdxTrayApplicationContext : ApplicationContext
    {
        /// <summary>
        /// Stays null until StartApplication creates it, so Post and any form Show called before
        /// that point fail.
        /// </summary>
        System.ComponentModel.AsyncOperation _asyncOperation = null;
        private readonly DComServer _dcomServer;
        /// <summary>
        /// Mutex(true, name) owns the mutex only if this call created it; if another process
        /// already created it, ownership is left to IsFirstInstance.
        /// </summary>
        private readonly Mutex _instanceMutex;
        private readonly SingleInstanceForm<WelcomeScreen> _welcomeForm;
        private readonly LoginFormInstance _loginForm;

        /// <summary>
        /// Assigned as the constructor's last step, so Current is null before and during
        /// construction.
        /// </summary>
        private static SdxTrayApplicationContext _instance;

        public static SdxTrayApplicationContext Current
        {
            get { return _instance; }
        }

        public SdxTrayApplicationContext()
        {
            // Appending the session id gives each Windows logon session its own mutex and
            // therefore its own tray.
            _instanceMutex = new Mutex(true, "EgTrayInstance" + System.Diagnostics.Process.GetCurrentProcess().SessionId);
            _welcomeForm = new SingleInstanceForm<WelcomeScreen>();
            _loginForm = new LoginFormInstance();

            // Catches exceptions thrown on the Windows Forms UI thread; other threads' exceptions
            // reach the AppDomain handler registered below.
            Application.ThreadException += Application_ThreadException;

            CryptoFactory.InitializeFromRegistry();

            if (Sdx.Controls.TaskbarManager.IsPlatformSupported)
            {
                Sdx.Controls.TaskbarManager.Instance.ApplicationId = "sdxSwitchTaskBarApplicationId";
            }

            // catch all unhandled exceptions - to log
            SwitchApplicationLogger appLogger = new SwitchApplicationLogger("ObrabexTray");
            AppDomain.CurrentDomain.UnhandledException += appLogger.CurrentDomain_UnhandledException;

            // Every time the factory raises Create, this handler supplies an InternalTrayService
            // as the service.
            TrayServiceFactory.Create += delegate(object o, CreateTrayServiceEventArgs a)
                {
                    a.Service = new InternalTrayService();
                };

            _dcomServer = new DComServer(typeof(Com.SwitchCreator), typeof(Com.SwitchPackage), typeof(Com.ComPackageExtractor));

            // Current becomes visible only after every field above is set.
            _instance = this;
        }

        public bool IsFirstInstance()
        {
            // A zero timeout returns at once. It succeeds when this thread already owns the mutex,
            // which a Mutex allows recursively, or when the mutex is free. It fails while another
            // process in the session holds it. Mono's named mutexes do not reach other processes, so
            // a tray that answers on the session's IPC port is another instance too.
            return _instanceMutex.WaitOne(TimeSpan.Zero, true) && !new ClientServices().IsTrayRunning();
        }

        /// <summary>
        /// The order matters: the instance check comes before any IPC or COM setup, and the
        /// AsyncOperation is captured only after a form exists.
        /// </summary>
        public void StartApplication()
        {
            System.Diagnostics.Trace.WriteLine("[SdxTrayApplicationContext] Starting application");
            System.Diagnostics.Trace.WriteLine(string.Format("[SdxTrayApplicationContext] AuthServer: {0}",
                                                   Sdx.ClientServer.CSLib.AuthServerProfile.Current));

            // The default connection limit is 2. In publishing actions that's not sufficient.
            ServicePointManager.DefaultConnectionLimit = 10;
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            System.Diagnostics.Trace.WriteLine(string.Format("[SdxTrayApplicationContext] Switch Version {0}.{1} (Build {2})",
                                   version.Major, version.Minor, version.Build));

            if (!IsFirstInstance())
            {
                // Thrown before TrayIpcModules.Init or DComServer.Run, so a second instance
                // registers nothing.
                throw new ApplicationStartupException("Not the first instance");
            }

            TrayIpcModules.Init();
            MainForm = Program.MainForm = new HiddenForm();
            // CreateOperation captures the thread's current SynchronizationContext. Creating
            // HiddenForm on this thread first installs the Windows Forms context, so later Posts
            // run on this UI thread's message loop.
            _asyncOperation = System.ComponentModel.AsyncOperationManager.CreateOperation(null);
            MainForm.Show();

            // COM registration starts only after the AsyncOperation exists, so work that arrives
            // through COM and posts to Current finds it set.
            DComServer.Run(RegistrationConnectionType.MultipleUse);

            if (SdxUserSettings.ShowWelcomeScreen)
            {
                ShowWelcomeScreen(null);
            }
        }

        public void ShowWelcomeScreen(IWin32Window parent)
        {
            _welcomeForm.Show(parent);
        }

        /// <summary>
        /// Blocks the caller until the login form closes. It must not be called on the UI thread,
        /// because the posted delegate it waits for needs that same thread.
        /// </summary>
        public void ShowLoginModal(string userid, IWin32Window parent)
        {
            _loginForm.ShowModal(userid, parent);
        }

        public void ShowLoginScreen(string userId, IWin32Window parent)
        {
            _loginForm.Show(userId, parent);
        }

        public System.ComponentModel.AsyncOperation AsyncOperation
        {
            get { return _asyncOperation; }
        }

        /// <summary>
        /// Queues the callback on the captured UI context and returns immediately without waiting
        /// for it to run.
        /// </summary>
        public void Post(SendOrPostCallback cb, object argument)
        {
            AsyncOperation.Post(cb, argument);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _dcomServer != null)
            {
                _dcomServer.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// After logging the exception and showing the error dialog, ExitThread ends the
        /// application's message loop. Any unhandled UI-thread exception therefore shuts the tray
        /// down.
        /// </summary>
        private void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            System.Diagnostics.Trace.WriteLine(ExceptionDumper.Dump("Unhandled Thread Exception:", e.Exception));
            Sdx.ControlsLibrary.TaskDialog.SdxTaskDialog dialog
                        = new Sdx.ControlsLibrary.TaskDialog.SdxTaskDialog(Sdx.ControlsLibrary.TaskDialog.TaskDialogIcon.Error,
                                                      "Application Error",
                                                      "Sorry! There was an unexpected error in the Obrabex Switch System Tray module");
            dialog.FormStartPosition = FormStartPosition.CenterScreen;
            dialog.ExpandedInfo = e.Exception.Message;
            dialog.ShowDialog();
            ExitThread();
        }

        public DComServer DComServer
        {
            get { return _dcomServer; }
        }
    }

    internal class ApplicationStartupException : ApplicationException
    {
        public ApplicationStartupException(String message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Keeps at most one T open per wrapper. The form is always created and shown inside a Post, so
    /// it lives on the UI thread. FormClosed resets _form to null, so the next Show creates a fresh
    /// form; _lock guards _form so IsFormOpen can be read from other threads.
    /// </summary>
    class SingleInstanceForm<T> where T : System.Windows.Forms.Form, new ()
    {
        T _form;
        readonly object _lock = new object();
        /// <summary>
        /// Raised on the UI thread after the form is built but before it is shown, so handlers can
        /// still configure it.
        /// </summary>
        public event EventHandler<SingleInstanceEventArgs<T>> Created;

        /// <summary>
        /// Returns at once. If a form is already open it is only activated, and the new parent is
        /// ignored.
        /// </summary>
        public void Show(IWin32Window parent)
        {
            SdxTrayApplicationContext.Current.Post(delegate
            {
                lock (_lock)
                {
                    if (_form == null)
                    {
                        _form = new T();
                        _form.StartPosition = FormStartPosition.CenterScreen;
                        _form.FormClosed += delegate { _form = null; };
                        OnCreated(new SingleInstanceEventArgs<T>(_form));
                        // Mono's Form.Show throws for an owner that is not a form of this process,
                        // such as another program's window handle; such a form is shown unowned.
                        _form.Show(parent as Control);
                    }
                    else
                    {
                        _form.Activate();
                    }
                }
            }, null);
        }

        /// <summary>
        /// Blocks until the form closes, with no timeout. If a form is already open, the caller
        /// waits for that existing form instead of getting a new one.
        /// </summary>
        public void ShowModal(IWin32Window parent)
        {
            // Each call gets its own event, so several callers waiting on the same form are all
            // released when it closes.
            ManualResetEvent windowClosed = new ManualResetEvent(false);
            SdxTrayApplicationContext.Current.Post(delegate
            {
                lock (_lock)
                {
                    if (_form == null)
                    {
                        _form = new T();
                        _form.StartPosition = FormStartPosition.CenterScreen;
                        _form.FormClosed += delegate 
                            { 
                                windowClosed.Set(); 
                                _form = null; 
                            };
                        OnCreated(new SingleInstanceEventArgs<T>(_form));
                        // Mono's Form.Show throws for an owner that is not a form of this process,
                        // such as another program's window handle; such a form is shown unowned.
                        _form.Show(parent as Control);
                    }
                    else
                    {
                        // This extra handler is added to the existing form so this waiter is
                        // released when it closes, just like the caller that created it.
                        _form.FormClosed += delegate { windowClosed.Set(); };
                        _form.Activate();
                    }
                }
            }, null);
            windowClosed.WaitOne();
            // Closed only after the wait returns; by then FormClosed has already run Set.
            windowClosed.Close();
        }

        protected virtual void OnCreated(SingleInstanceEventArgs<T> args)
        {
            // Copying the delegate to a local first means a handler removed on another thread
            // between the check and the call cannot leave a null delegate to invoke.
            EventHandler<SingleInstanceEventArgs<T>> created = this.Created;
            if (created != null)
            {
                created(this, args);
            }
        }

        /// <summary>
        /// StartSignIn's completion checks this so it does not touch a login form the user has
        /// already closed.
        /// </summary>
        protected bool IsFormOpen
        {
            get
            {
                lock (_lock)
                {
                    return _form != null;
                }
            }
        }
    }

    class LoginFormInstance : SingleInstanceForm<Sdx.Controls.SharedUI.LoginForm>
    {
        /// <summary>
        /// Stored before Show or ShowModal and read later in OnCreated on the UI thread. It is applied only when
        /// a new form is created; an already open form keeps its user id.
        /// </summary>
        string _userId;
        public void Show(string userId, IWin32Window parent)
        {
            _userId = userId;
            Show(parent);
        }
        public void ShowModal(string userId, IWin32Window parent)
        {
            _userId = userId;
            ShowModal(parent);
        }
        /// <summary>
        /// Runs once per newly created login form. It applies the stored user id when one is set,
        /// takes the inverse of DisableAutoSignIn as the auto sign-in switch, and hooks DoLogin
        /// before the base raises Created.
        /// </summary>
        protected override void OnCreated(SingleInstanceEventArgs<Sdx.Controls.SharedUI.LoginForm> args)
        {
            if(!string.IsNullOrEmpty(_userId))
            {
                args.Form.SetUserId(_userId);
            }

            args.Form.SupportAutoSignin = !SdxUserSettings.DisableAutoSignIn;

            args.Form.DoLogin += StartSignIn;
            base.OnCreated(args);
        }

        /// <summary>
        /// Shows progress on the form, then calls SignIn on a BackgroundWorker so the UI stays
        /// responsive. RunWorkerCompleted is raised through the SynchronizationContext that is
        /// current when RunWorkerAsync is called, which is the UI context when DoLogin fires on the
        /// form's thread.
        /// </summary>
        private void StartSignIn(object sender, Sdx.Controls.SharedUI.LoginEventArgs args)
        {
            Sdx.Controls.SharedUI.LoginForm lf = sender as Sdx.Controls.SharedUI.LoginForm;
            lf.ShowProgress();

            System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
            // The password is turned into CurrentUser-protected bytes before the worker starts, so
            // the worker only ever handles this array. UserSessionIpc.SignIn rebuilds the Secret
            // with the same protection.
            byte[] pw = args.Password.Copy().Protect(SecretProtection.CurrentUser).DataToArray();
            worker.DoWork += delegate(object o, System.ComponentModel.DoWorkEventArgs a)
                {
                    ITrayServices service = TrayServiceFactory.CreateService();
                    service.Session.SignIn(args.UserId, pw);
                };

            worker.RunWorkerCompleted += delegate(object o1, System.ComponentModel.RunWorkerCompletedEventArgs a1)
                {
                    if (a1.Error == null)
                    {
                        // On success the token is saved and the form is closed, but only if a
                        // login form is still open.
                        if (IsFormOpen)
                        {
                            lf.SaveUserToken();
                            lf.Close();
                        }
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine("[StartSignIn] user sign in failed");
                        System.Diagnostics.Trace.WriteLine(a1.Error.ToString());
                        if (IsFormOpen)
                        {
                            // Failures are mapped to messages: an AuthenticationException shows
                            // its own message, a WebException shows the resource text, and any
                            // other error shows "Internal Error".
                            if (a1.Error is  AuthenticationException)
                            {
                                lf.ShowDetails(a1.Error.Message, true);
                            }
                            else if (a1.Error is WebException)
                            {
                                lf.ShowDetails(Properties.Resources.signinFailedWebException, false);
                            }
                            else
                            {
                                lf.ShowDetails("Internal Error", false);
                            }
                        }
                    }
                };
            worker.RunWorkerAsync(sender);
        }
    }

    class SingleInstanceEventArgs<T> : EventArgs
    {
        public T Form
        {
            get;
            private set;
        }
        public SingleInstanceEventArgs(T form)
        {
            // Rejects a null form, so handlers of Created can use Form without a null check.
            if(form == null)
                throw new ArgumentNullException("form");

            this.Form = form;
        }
    }

    // This class is used to open a container from within the tray app
    // This class must run on the asyncOperations thread
    // - which is the same as the other instance methods when called from COM
    class TrayContainerOpener
    {
        readonly System.ComponentModel.AsyncOperation _async;
        /// <summary>
        /// Set only on a successful open. Once it holds a reader, every further OpenContainer call
        /// on this instance throws.
        /// </summary>
        Sdx.Project.Container.IContainerReader _reader = null;
        Obrabex.Sdx.ClientServer.CSLib.cp.v1.MediaAccessInfo _accessInfo = null;
        string _containerPath = null;
        Sdx.Project.MountRequest _mountRequest = null;
        Sdx.Controls.SharedUI.OpenContainerContext _openCtx = null;
        System.Windows.Forms.IWin32Window _parentWindow = null;

        /// <summary>
        /// Reset at the start of each posted open and set by Exit. OpenContainer waits on it to
        /// learn that the open attempt, including any retries, has finished.
        /// </summary>
        readonly ManualResetEvent _completeEvent = new ManualResetEvent(false);

        public TrayContainerOpener(System.ComponentModel.AsyncOperation asyncOperation)
        {
            _async = asyncOperation;
        }

        /// <summary>
        /// Blocks the calling thread until Exit signals. It returns the reader on success, or null
        /// after a cancellation or an error that is not retried.
        /// </summary>
        public Sdx.Project.Container.IContainerReader OpenContainer(string filePath, System.Windows.Forms.IWin32Window parent)
        {
            if (_reader != null)
            {
                throw new ApplicationException("Container open already running");
            }

            _reader = null;
            _containerPath = filePath;
            _parentWindow = parent;

            _async.Post(delegate
                {
                    _completeEvent.Reset();
                    DoContainerOpen(filePath);
                }, null);

            // Waits with no timeout, so the caller is held through every retry dialog.
            _completeEvent.WaitOne();

            return  _reader;
        }

        public Sdx.Project.Container.IContainerReader Reader
        {
            get { return _reader; }
        }

        public Obrabex.Sdx.ClientServer.CSLib.cp.v1.MediaAccessInfo MediaAccessInfo
        {
            get { return _accessInfo; }
        }

        /// <summary>
        /// Returns an empty string until DoContainerOpen has produced a mount request.
        /// </summary>
        public string PackageLabel
        {
            get { return (_mountRequest != null) ? _mountRequest.MediaLabel : string.Empty; }
        }

        /// <summary>
        /// Builds a fresh mount request and open context from the path and starts a progress worker
        /// whose completion comes back to OpenContainerWorkerComplete. A retry calls this again,
        /// rebuilding both and using a new worker.
        /// </summary>
        private void DoContainerOpen(string path)
        {
            _containerPath = path;

            _mountRequest = Sdx.Project.ProjectFactory.GetMountRequest(_containerPath);
            _openCtx = new Sdx.Controls.SharedUI.OpenContainerContext(_containerPath, _mountRequest);

            Sdx.Controls.SharedUI.OpenContainerProgressWorker actionWorker 
                = new Sdx.Controls.SharedUI.OpenContainerProgressWorker();
            actionWorker.Completed += OpenContainerWorkerComplete;
            actionWorker.OpenContainer(_openCtx, _parentWindow);
        }

        private void Exit()
        {
            _completeEvent.Set();
        }

        /// <summary>
        /// Each outcome either calls Exit or retries through DoContainerOpen, whose new worker
        /// returns here. For example, an AccessDeniedException whose handler returns Retry starts
        /// another open, and the caller keeps waiting until some later completion reaches Exit.
        /// </summary>
        private void OpenContainerWorkerComplete(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                Exit();
                return;
            }

            //check for any errors
            if (e.Error != null)
            {
                // Only the access-denied, access-package and corrupted-container handlers can ask
                // for a retry; cancellation, connection-point and all other errors always end the
                // attempt.
                if (e.Error is Obrabex.Sdx.ClientServer.CSLib.AccessDeniedException)
                {
                    Sdx.Controls.AccessDeniedExceptionHandler exceptionHandler
                                 = new Sdx.Controls.AccessDeniedExceptionHandler(_mountRequest,
                                                            e.Error as Obrabex.Sdx.ClientServer.CSLib.AccessDeniedException);
                    Sdx.Controls.ExceptionHandlerResult result = exceptionHandler.Handle(_parentWindow);
                    if (result == Sdx.Controls.ExceptionHandlerResult.Retry)
                    {
                        DoContainerOpen(_containerPath);
                    }
                    else
                    {
                        Exit();
                    }
                }
                else if (e.Error is Sdx.Common.AccessPackageException)
                {
                    // This handler is given a new UserSessionIpc so it can call session operations
                    // in this process directly.
                    Sdx.Controls.AccessPackageExceptionHandler exceptionHandler
                        = new Sdx.Controls.AccessPackageExceptionHandler(_mountRequest, new Ipc.UserSessionIpc(),
                                                                        (e.Error as Sdx.Common.AccessPackageException));
                    Sdx.Controls.ExceptionHandlerResult result = exceptionHandler.Handle(_parentWindow);
                    if (result == Sdx.Controls.ExceptionHandlerResult.Retry)
                    {
                        DoContainerOpen(_containerPath);
                    }
                    else
                    {
                        Exit();
                    }
                }
                else if (e.Error is Obrabex.Sdx.Container.ContainerCorruptedException)
                {
                    Sdx.Controls.ContainerCorruptedExceptionHandler exceptionHandler
                                 = new Sdx.Controls.ContainerCorruptedExceptionHandler(e.Error
                                                                                as Obrabex.Sdx.Container.ContainerCorruptedException);
                    Sdx.Controls.ExceptionHandlerResult result = exceptionHandler.Handle(_parentWindow);
                    if (result == Sdx.Controls.ExceptionHandlerResult.Retry)
                    {
                        DoContainerOpen(_containerPath);
                    }
                    else
                    {
                        Exit();
                    }
                }
                else if (e.Error is OperationCanceledException)
                {
                    System.Diagnostics.Trace.Write("Container open cancelled by user");
                    Exit();
                }
                else if (e.Error is Obrabex.Sdx.ClientServer.CSLib.ConnectionPointException)
                {
                    Sdx.Controls.ConnectionPointExceptionHandler exceptionHandler
                                 = new Sdx.Controls.ConnectionPointExceptionHandler(_mountRequest,
                                                            e.Error as Obrabex.Sdx.ClientServer.CSLib.ConnectionPointException);
                    exceptionHandler.Handle(_parentWindow);
                    Exit();
                }
                else
                {
                    Sdx.Controls.GenericExceptionHandler exceptionHandler
                                 = new Sdx.Controls.GenericExceptionHandler(e.Error);
                    exceptionHandler.Handle(_parentWindow);
                    Exit();
                }
            }
            else
            {
                //success
                if (e.Result != null && e.Result is Obrabex.Sdx.Common.ContainerOpener)
                {
                    // If Result is not a ContainerOpener, the reader and access info stay unset,
                    // and Exit still releases the caller with a null reader.
                    Obrabex.Sdx.Common.ContainerOpener success = e.Result as Obrabex.Sdx.Common.ContainerOpener;
                    _accessInfo = success.MediaAccessInfo;
                    _reader = success.Reader;
                }
                Exit();
            }
        }
    }

}
