// Stand-in for the maker's Obrabex.Sdx.Controls.SharedUI.SwitchProgressWorker: runs work on a background thread with an optional progress window.
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;

namespace Obrabex.Sdx.Controls.SharedUI
{
    /// <summary>
    /// Runs DoWork on a background thread, then raises Completed on the thread that called RunWorkerAsync
    /// and closes the progress window. ShowProgressForm and UpdateProgressText may be called from DoWork.
    /// Dispose during a run takes effect when the run ends.
    /// </summary>
    public class SwitchProgressWorker : IDisposable
    {
        Control _ui;
        IWin32Window _owner;
        WorkerProgressForm _form;
        string _text = "Please wait...";
        bool _running;
        bool _disposed;

        public event EventHandler<DoWorkEventArgs> DoWork;

        public event EventHandler<RunWorkerCompletedEventArgs> Completed;

        public void RunWorkerAsync(IWin32Window owner, object state)
        {
            if (_running)
            {
                throw new InvalidOperationException("The worker is already running");
            }
            _owner = owner;
            _running = true;
            _ui = new Control();
            _ = _ui.Handle;
            var thread = new Thread(() =>
            {
                var args = new DoWorkEventArgs(state);
                Exception error = null;
                try
                {
                    DoWork?.Invoke(this, args);
                }
                catch (Exception e)
                {
                    error = e;
                }
                _ui.BeginInvoke((Action)(() => Complete(new RunWorkerCompletedEventArgs(error == null && !args.Cancel ? args.Result : null, error, args.Cancel))));
            }) { IsBackground = true, Name = "SwitchProgressWorker" };
            thread.Start();
        }

        /// <summary>Shows the progress window (on the UI thread).</summary>
        public void ShowProgressForm()
        {
            OnUi(() =>
            {
                if (_form == null && _running)
                {
                    _form = new WorkerProgressForm(_text, false);
                    _form.ShowOwned(_owner);
                }
            });
        }

        public void UpdateProgressText(string text)
        {
            OnUi(() =>
            {
                _text = text;
                if (_form != null)
                {
                    _form.Message = text;
                }
            });
        }

        public void Dispose()
        {
            _disposed = true;
            if (!_running)
            {
                Release();
            }
        }

        void OnUi(Action action)
        {
            var ui = _ui;
            if (ui == null || !ui.InvokeRequired)
            {
                action();
            }
            else
            {
                ui.BeginInvoke(action);
            }
        }

        void Complete(RunWorkerCompletedEventArgs args)
        {
            _running = false;
            if (_form != null)
            {
                _form.Finish();
                _form = null;
            }
            try
            {
                Completed?.Invoke(this, args);
            }
            finally
            {
                if (_disposed)
                {
                    Release();
                }
            }
        }

        void Release()
        {
            if (_form != null)
            {
                _form.Finish();
                _form = null;
            }
            if (_ui != null)
            {
                _ui.Dispose();
                _ui = null;
            }
        }
    }
}
