// Stand-in for the maker's Obrabex.Sdx.Controls.SharedUI.OpenContainerProgressWorker: opens a package in the background, checking it with the service, behind a progress window.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Obrabex.Sdx.ClientServer.CSLib;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.Common;
using Obrabex.Sdx.Project;
using Obrabex.Sdx.Project.Container;

namespace Obrabex.Sdx.Controls.SharedUI
{
    /// <summary>
    /// Opens a package on a BackgroundWorker while an "Opening package..." window shows. Completed is
    /// raised on the thread that called OpenContainer: Result is a ContainerOpener, or Error is
    /// ContainerCorruptedException, ConnectionPointException, AccessDeniedException or
    /// AccessPackageException; Cancel gives Cancelled.
    /// </summary>
    public class OpenContainerProgressWorker
    {
        public event RunWorkerCompletedEventHandler Completed;

        public void OpenContainer(OpenContainerContext context, IWin32Window owner)
        {
            var form = new WorkerProgressForm("Opening package...", true);
            var worker = new BackgroundWorker { WorkerSupportsCancellation = true };
            var finished = 0;
            Action<RunWorkerCompletedEventArgs> finish = args =>
            {
                if (Interlocked.Exchange(ref finished, 1) == 0)
                {
                    form.Finish();
                    Completed?.Invoke(this, args);
                }
            };
            worker.DoWork += (s, e) =>
            {
                var opener = Open(context.Path);
                if (worker.CancellationPending)
                {
                    opener.Reader.Close();
                    e.Cancel = true;
                    return;
                }
                e.Result = opener;
            };
            worker.RunWorkerCompleted += (s, e) =>
            {
                if (Volatile.Read(ref finished) != 0)
                {
                    // Cancelled before the work ended: release a reader nobody will use.
                    if (!e.Cancelled && e.Error == null)
                    {
                        ((ContainerOpener)e.Result).Reader.Close();
                    }
                }
                else if (form.InvokeRequired)
                {
                    form.BeginInvoke(finish, e);
                }
                else
                {
                    finish(e);
                }
            };
            form.CancelRequested += (s, e) =>
            {
                worker.CancelAsync();
                finish(new RunWorkerCompletedEventArgs(null, null, true));
            };
            form.ShowOwned(owner);
            worker.RunWorkerAsync();
        }

        /// <summary>Reads the header, checks the package with the service and opens it.</summary>
        static ContainerOpener Open(string path)
        {
            var header = PackageHeader.Read(path);
            MediaInfo record;
            try
            {
                record = ServiceStore.LoadMedia(header.MediaId.MediaGuid);
            }
            catch (WebException e)
            {
                throw new ConnectionPointException("The Switch service could not be reached", e);
            }
            if (record == null)
            {
                throw new AccessDeniedException("The package " + header.MediaLabel + " is not registered with the Switch service");
            }
            var account = TrayServiceFactory.CreateService().UserAccountInfo;
            if (account == null)
            {
                throw new AccessDeniedException("You must sign in to open this package");
            }
            var p = record.Properties;
            var isOwner = string.Equals(p.OwnerUserId, account.UserId, StringComparison.OrdinalIgnoreCase);
            var isRecipient = p.Recipients != null && p.Recipients.Exists(r => string.Equals(r.Filter, account.UserPrincipalName, StringComparison.OrdinalIgnoreCase));
            if (!isOwner && !isRecipient)
            {
                throw new AccessDeniedException("You are not a recipient of the package " + header.MediaLabel);
            }
            var now = DateTime.UtcNow;
            var notBefore = ToUtc(p.NotBeforeUtc ?? header.NotBeforeUtc);
            var notAfter = ToUtc(p.NotAfterUtc ?? header.NotAfterUtc);
            if (notBefore.HasValue && now < notBefore.Value)
            {
                throw new AccessPackageException("The package cannot be opened before " + Format(notBefore.Value));
            }
            if (notAfter.HasValue && now > notAfter.Value)
            {
                throw new AccessPackageException("The package could only be opened until " + Format(notAfter.Value));
            }
            return new ContainerOpener
            {
                Reader = new PackageReader(path),
                MediaAccessInfo = new MediaAccessInfo
                {
                    RestrictionList = header.Restrictions ?? new Restriction[0],
                    CreatorInfo = new CreatorInfo { DisplayName = header.CreatorDisplayName ?? p.OwnerDisplayName },
                    Description = p.Description ?? header.Description
                }
            };
        }

        static DateTime? ToUtc(DateTime? d)
        {
            return d.HasValue && d.Value.Kind == DateTimeKind.Local ? d.Value.ToUniversalTime() : d;
        }

        static string Format(DateTime utc)
        {
            return DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
        }
    }
}
