// Stand-in for the maker's Obrabex.Sdx.Controls exception handlers (AccessDenied, AccessPackage, ContainerCorrupted, ConnectionPoint, Generic) and ExceptionHandlerResult: each shows a task dialog for a package-opening failure and returns the user's choice.
using System;
using System.Windows.Forms;
using Obrabex.Sdx.ClientServer.CSLib;
using Obrabex.Sdx.Common;
using Obrabex.Sdx.Container;
using Obrabex.Sdx.ControlsLibrary.TaskDialog;
using Obrabex.Sdx.Project;

namespace Obrabex.Sdx.Controls
{
    public enum ExceptionHandlerResult
    {
        Ok,
        Retry,
        Cancel
    }

    /// <summary>
    /// Shared dialog code of the handlers.
    /// </summary>
    internal static class ExceptionDialog
    {
        internal const int RetryId = 1001;
        internal const int CloseId = 1002;
        internal const int OtherUserId = 1003;

        internal static string Label(MountRequest request)
        {
            return request == null || string.IsNullOrEmpty(request.MediaLabel) ? "the package" : "the package \"" + request.MediaLabel + "\"";
        }

        internal static int Show(IWin32Window owner, TaskDialogIcon icon, string title, string content, params TaskDialogButton[] buttons)
        {
            var dlg = new SdxTaskDialog(icon, title, content) { FormStartPosition = FormStartPosition.CenterScreen };
            dlg.Buttons.AddRange(buttons);
            dlg.ShowDialog(owner);
            return dlg.TaskDialogResult;
        }
    }

    /// <summary>
    /// The user may not open the package: Retry or Close.
    /// </summary>
    public class AccessDeniedExceptionHandler
    {
        private readonly MountRequest _request;
        private readonly AccessDeniedException _exception;

        public AccessDeniedExceptionHandler(MountRequest request, AccessDeniedException exception)
        {
            _request = request;
            _exception = exception;
        }

        public ExceptionHandlerResult Handle(IWin32Window owner)
        {
            int id = ExceptionDialog.Show(owner, TaskDialogIcon.Error, "Access denied",
                string.Format("You do not have access to {0}.\n\n{1}", ExceptionDialog.Label(_request), _exception == null ? string.Empty : _exception.Message),
                new TaskDialogButton(ExceptionDialog.RetryId, "Retry"), new TaskDialogButton(ExceptionDialog.CloseId, "Close"));
            return id == ExceptionDialog.RetryId ? ExceptionHandlerResult.Retry : ExceptionHandlerResult.Cancel;
        }
    }

    /// <summary>
    /// The package is not available to this user: Retry, sign in as another user, or Close.
    /// </summary>
    public class AccessPackageExceptionHandler
    {
        private readonly MountRequest _request;
        private readonly IUserSession _session;
        private readonly AccessPackageException _exception;

        public AccessPackageExceptionHandler(MountRequest request, IUserSession session, AccessPackageException exception)
        {
            _request = request;
            _session = session;
            _exception = exception;
        }

        public ExceptionHandlerResult Handle(IWin32Window owner)
        {
            int id = ExceptionDialog.Show(owner, TaskDialogIcon.Error, "Package not available",
                string.Format("You cannot open {0}.\n\n{1}", ExceptionDialog.Label(_request), _exception == null ? string.Empty : _exception.Message),
                new TaskDialogButton(ExceptionDialog.RetryId, "Retry"), new TaskDialogButton(ExceptionDialog.OtherUserId, "Sign in as a different user"),
                new TaskDialogButton(ExceptionDialog.CloseId, "Close"));
            if (id == ExceptionDialog.RetryId)
            {
                return ExceptionHandlerResult.Retry;
            }
            if (id == ExceptionDialog.OtherUserId && _session != null)
            {
                _session.ForceLogin(false, IntPtr.Zero);
            }
            return ExceptionHandlerResult.Cancel;
        }
    }

    /// <summary>
    /// The file is not a readable package.
    /// </summary>
    public class ContainerCorruptedExceptionHandler
    {
        private readonly ContainerCorruptedException _exception;

        public ContainerCorruptedExceptionHandler(ContainerCorruptedException exception)
        {
            _exception = exception;
        }

        public ExceptionHandlerResult Handle(IWin32Window owner)
        {
            ExceptionDialog.Show(owner, TaskDialogIcon.Error, "Package damaged",
                "The package is damaged or is not an Obrabex Switch package.\n\n" + (_exception == null ? string.Empty : _exception.Message),
                new TaskDialogButton((int)DialogResult.OK, "OK"));
            return ExceptionHandlerResult.Ok;
        }
    }

    /// <summary>
    /// The service needed to open the package cannot be reached.
    /// </summary>
    public class ConnectionPointExceptionHandler
    {
        private readonly MountRequest _request;
        private readonly ConnectionPointException _exception;

        public ConnectionPointExceptionHandler(MountRequest request, ConnectionPointException exception)
        {
            _request = request;
            _exception = exception;
        }

        public ExceptionHandlerResult Handle(IWin32Window owner)
        {
            ExceptionDialog.Show(owner, TaskDialogIcon.Error, "Service not available",
                string.Format("The service needed to open {0} cannot be reached.\n\n{1}", ExceptionDialog.Label(_request), _exception == null ? string.Empty : _exception.Message),
                new TaskDialogButton((int)DialogResult.OK, "OK"));
            return ExceptionHandlerResult.Ok;
        }
    }

    /// <summary>
    /// Any other failure.
    /// </summary>
    public class GenericExceptionHandler
    {
        private readonly Exception _exception;

        public GenericExceptionHandler(Exception exception)
        {
            _exception = exception;
        }

        public ExceptionHandlerResult Handle(IWin32Window owner)
        {
            ExceptionDialog.Show(owner, TaskDialogIcon.Error, "Error", _exception == null ? "An unknown error occurred." : _exception.Message,
                new TaskDialogButton((int)DialogResult.OK, "OK"));
            return ExceptionHandlerResult.Ok;
        }
    }
}
