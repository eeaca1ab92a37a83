// Stand-in for the maker's Obrabex.Sdx.Controls.QueryAutoRun and QueryAutoRunEventArgs: instead of a device notification for inserted optical media, it watches a folder for new *.switch packages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Obrabex.Sdx.Controls
{
    public class QueryAutoRunEventArgs : EventArgs
    {
        public QueryAutoRunEventArgs(string path)
        {
            Path = path;
        }

        /// <summary>
        /// Full path of the package found.
        /// </summary>
        public string Path { get; private set; }
    }

    /// <summary>
    /// Watches the folder named by OBRABEX_AUTORUN_DIR (else LocalApplicationData/Obrabex/autorun)
    /// and raises AutoRun for each new *.switch file, also inside a folder that appears there, on
    /// the creating thread's synchronization context.
    /// </summary>
    public class QueryAutoRun : IDisposable
    {
        private const string Pattern = "*.switch";
        private readonly SynchronizationContext _context;
        private readonly HashSet<string> _reported = new HashSet<string>(StringComparer.Ordinal);
        private FileSystemWatcher _watcher;

        public QueryAutoRun()
        {
            _context = SynchronizationContext.Current;
            string folder = Environment.GetEnvironmentVariable("OBRABEX_AUTORUN_DIR");
            if (string.IsNullOrEmpty(folder))
            {
                folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obrabex", "autorun");
            }
            Directory.CreateDirectory(folder);
            _watcher = new FileSystemWatcher(folder) { IncludeSubdirectories = true };
            _watcher.Created += (s, e) => Found(e.FullPath);
            _watcher.Renamed += (s, e) => Found(e.FullPath);
            _watcher.Deleted += (s, e) => Forget(e.FullPath);
            _watcher.EnableRaisingEvents = true;
        }

        public event EventHandler<QueryAutoRunEventArgs> AutoRun;

        private void Found(string path)
        {
            var packages = new List<string>();
            if (Directory.Exists(path))
            {
                try
                {
                    packages.AddRange(Directory.GetFiles(path, Pattern, SearchOption.AllDirectories));
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            else if (path.EndsWith(".switch", StringComparison.OrdinalIgnoreCase) && File.Exists(path))
            {
                packages.Add(path);
            }
            foreach (string package in packages)
            {
                string full = System.IO.Path.GetFullPath(package);
                lock (_reported)
                {
                    if (_watcher == null || !_reported.Add(full))
                    {
                        continue;
                    }
                }
                Raise(full);
            }
        }

        private void Forget(string path)
        {
            string full = System.IO.Path.GetFullPath(path);
            lock (_reported)
            {
                _reported.RemoveWhere(p => p == full || p.StartsWith(full + System.IO.Path.DirectorySeparatorChar, StringComparison.Ordinal));
            }
        }

        private void Raise(string path)
        {
            SendOrPostCallback raise = _ =>
            {
                EventHandler<QueryAutoRunEventArgs> handler = AutoRun;
                if (handler != null && _watcher != null)
                {
                    handler(this, new QueryAutoRunEventArgs(path));
                }
            };
            if (_context != null)
            {
                _context.Post(raise, null);
            }
            else
            {
                raise(null);
            }
        }

        /// <summary>
        /// Stops watching.
        /// </summary>
        public void Dispose()
        {
            FileSystemWatcher watcher = _watcher;
            _watcher = null;
            if (watcher != null)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }
        }
    }
}
