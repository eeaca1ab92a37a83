/*
 * Tests the signed-in user's PackageTaskScheduler using tasks built by NewTask. A task without
 * UploadInfo is only registered; one with it is first uploaded from a source file in the test's
 * own folder. Completion is judged from the test service's folders: a media record under "media",
 * an uploaded file under "uploads", and the task gone from the scheduler and the user's cache. The
 * tests cover handing tasks over through ClientServices, multipart uploads, retries, offline
 * waiting, stop/start/remove, de-duplication at sign-in and the MaxUploads limit. The constructor
 * signs in for each test, and Dispose removes remaining tasks, clears OBRABEX_TRANSFER_DELAY_MS
 * and signs out.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Obrabex.Sdx.Client.Tray;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.Common;
using Xunit;

namespace Obrabex.SystemTray.Tests
{
    /// <summary>Package uploads and registrations run by the signed-in user's scheduler.</summary>
    [Collection("tray")]
    public class PackageTests : IDisposable
    {
        private readonly TrayFixture _tray;
        /// <summary>
        /// Each test gets its own GUID-named folder under the fixture root, so source files of
        /// different tests never collide.
        /// </summary>
        private readonly string _dir;

        public PackageTests(TrayFixture tray)
        {
            _tray = tray;
            _dir = Path.Combine(tray.Root, "packages-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
            // xUnit builds a new instance for each test, so every test starts from this sign-in.
            SignIn();
        }

        /// <summary>
        /// Signs in once the catch-up of the last sign-in has run: it queues the cached tasks again, so
        /// a task handed over before it runs is queued twice (TasksLeftFromTheLastSession...).
        /// </summary>
        private void SignIn()
        {
            // The first sign-in makes SessionManager.Current available for the marker. The second
            // sign-in queues the cached tasks again, and seeing the marker in the scheduler proves
            // that catch-up has run.
            _tray.SignIn("alice", "alice123");
            var marker = new PackageTask { MediaInfo = new MediaInfo(), AttemptNo = int.MaxValue, LastAttemptUtc = DateTime.UtcNow };
            marker.Status = TaskStatus.RegistrationProcessing;
            SessionManager.Current.UsersCache.Tasks.Add(marker);
            _tray.SignIn("alice", "alice123");
            Assert.True(TrayFixture.WaitFor(() => Scheduler.GetTasks().Any(t => t.Info.Id == marker.Id)));
            // The marker is removed so it does not count among the tasks the tests inspect.
            Scheduler.RemoveTask(marker.Id);
        }

        private static PackageTaskScheduler Scheduler
        {
            // Read on each use instead of stored, because a later SignIn call may give a different
            // scheduler, and Dispose checks it for null.
            get { return SessionManager.Scheduler; }
        }

        [Fact]
        public void ARegistrationHandedOverIsRegisteredAndLeavesTheQueue()
        {
            IClientServices services = new ClientServices().ServiceConnection;
            PackageTask task = NewTask("report", 0), late = NewTask("late", 0);
            // Size 0 gives a task with no UploadInfo, so the handed-over task is only registered,
            // then must leave the queue.
            services.ProcessPackage(task);
            Assert.True(TrayFixture.WaitFor(() => Done(task)), "not registered");
            MediaInfo media = SessionManager.Current.FindMedia(task.MediaInfo.Id, MediaInfoComponents.Header);
            Assert.Equal("report", media.Contents.MediaLabel);
            Assert.Equal("alice", media.Properties.OwnerUserId);
            Assert.Empty(services.GetTasks());

            // After sign-out, handing over a task must throw InvalidOperationException while the
            // tray still reports itself running.
            SessionManager.SignOut();
            Assert.Throws<InvalidOperationException>(() => services.ProcessPackage(late));
            Assert.True(new ClientServices().IsTrayRunning());
        }

        [Fact]
        public void AnUploadIsCopiedInPartsThenRegisteredWithItsDownloadUrl()
        {
            // With the 1,048,576-byte part size asserted below, 2,500,000 bytes split into
            // 1,048,576 + 1,048,576 + 402,848, hence three parts.
            PackageTask task = NewTask("big", 2500000);
            string source = task.UploadInfo.SourceFile;
            byte[] data = File.ReadAllBytes(source);
            Scheduler.Add(task);
            Assert.True(TrayFixture.WaitFor(() => Done(task), 30000), "not uploaded and registered: " + task.Status);
            Assert.Equal(3, task.Parts.Parts.Count);
            Assert.Equal(data, File.ReadAllBytes(Uploaded(task)));
            // Once uploaded, the source file is deleted.
            Assert.False(File.Exists(source));
            MediaInfo media = SessionManager.Current.FindMedia(task.MediaInfo.Id, MediaInfoComponents.ProtectedMedia);
            // The registered download URL must be the file URI of the uploaded copy.
            Assert.Equal(new Uri(Uploaded(task)).AbsoluteUri, media.Properties.DownloadUrl);
            Assert.Equal(1048576, media.Contents.UploadPartSize);

            // Without a file name template the package keeps its own name, in the upload URL too.
            PackageTask plain = NewTask("plain", 1000);
            plain.UploadInfo.Location = new UploadLocation { Server = plain.UploadInfo.Location.Server };
            Scheduler.Add(plain);
            Assert.True(TrayFixture.WaitFor(() => Done(plain), 30000), "not uploaded and registered: " + plain.Status);
            Assert.Equal("uploads/plain.bin", SessionManager.Current.FindMedia(plain.MediaInfo.Id, MediaInfoComponents.ProtectedMedia).Contents.UploadUrl);
        }

        [Fact]
        public void AFailedUploadIsRetriedOnTheNextInterval()
        {
            // Renaming the uploads folder makes each upload fail until it is moved back in
            // finally.
            string uploads = Path.Combine(_tray.Service, "uploads");
            PackageTask task = NewTask("retry", 300000), stopped = NewTask("stopped", 300000);
            Directory.Move(uploads, uploads + "~");
            try
            {
                Scheduler.Add(stopped);
                // Waiting for the first failed attempt puts this task in its retry wait before it
                // is stopped.
                Assert.True(TrayFixture.WaitFor(() => stopped.AttemptNo == 1 && stopped.Status.SubCode == StatusSubCode.Failed), stopped.AttemptNo + " " + stopped.Status);
                // Stopped while it waits for its retry, it waits for StartTask instead.
                new ClientServices().ServiceConnection.StopTask(stopped.Id);
                Scheduler.Add(task);
                Assert.True(TrayFixture.WaitFor(() => task.AttemptNo == 1 && task.Status.SubCode == StatusSubCode.Failed), task.AttemptNo + " " + task.Status);
                // The second task's failure must show in HasFailedTasks until its retry succeeds.
                Assert.True(Scheduler.HasFailedTasks);
            }
            finally
            {
                Directory.Move(uploads + "~", uploads);
            }
            // After the folder is restored, the next interval must retry and finish the failed
            // task. The stopped one must stay paused at attempt 1 until StartTask.
            Assert.True(TrayFixture.WaitFor(() => Done(task), 15000), "not retried: " + task.Status);
            Assert.False(Scheduler.HasFailedTasks);
            Assert.True(stopped.Status.SubCode == StatusSubCode.Paused && stopped.AttemptNo == 1, "a stopped task ran: " + stopped.Status);
            new ClientServices().ServiceConnection.StartTask(stopped.Id);
            Assert.True(TrayFixture.WaitFor(() => Done(stopped), 15000), "not started again: " + stopped.Status);
        }

        [Fact]
        public void ATaskPastTheLastIntervalWaitsUntilTheServiceIsBack()
        {
            // The test settings give one retry interval: after attempt 1 the wait is 1 second, and
            // GetInterval(2) returns null, so attempt 2 has no timed retry.
            var retry = new RetrySettings(SdxUserSettings.Intervals);
            Assert.Equal(TimeSpan.FromSeconds(1), retry.GetInterval(1));
            Assert.Null(retry.GetInterval(2));
            PackageTask task = NewTask("offline", 0);
            string service = _tray.Service;
            // Moving the whole service folder makes the connection go offline, not just the upload
            // fail.
            Directory.Move(service, service + "~");
            try
            {
                Scheduler.Add(task);
                // Attempt 1 fails, the 1-second interval passes, attempt 2 fails, and then nothing
                // runs.
                Assert.True(TrayFixture.WaitFor(() => task.AttemptNo == 2 && !Scheduler.HasRunningTasks));
                Assert.Equal(ConnectionType.Offline, SessionManager.Current.ConnectionType);
                // For 2.5 seconds the attempt count must stay at 2, yet the task must stay queued.
                Assert.False(TrayFixture.WaitFor(() => task.AttemptNo != 2, 2500), "retried past the last interval");
                Assert.Contains(Scheduler.GetTasks(), t => t.Info == task);
            }
            finally
            {
                Directory.Move(service + "~", service);
            }
            // Back online (the reconnection timer), the scheduler retries the failed task at once.
            Assert.True(TrayFixture.WaitFor(() => Done(task), 20000), "not registered after reconnection: " + task.Status);
        }

        [Fact]
        public void UploadsArePausedStartedAgainAndRemoved()
        {
            // The delay keeps uploads running long enough to stop them partway.
            Environment.SetEnvironmentVariable("OBRABEX_TRANSFER_DELAY_MS", "50");
            IClientServices services = new ClientServices().ServiceConnection;
            PackageTask kept = NewTask("kept", 2500000), dropped = NewTask("dropped", 2500000);
            byte[] data = File.ReadAllBytes(kept.UploadInfo.SourceFile);
            Scheduler.Add(kept);
            Scheduler.Add(dropped);
            // Both tasks must be running and the kept task's .part file must exist, which shows
            // its upload is under way before the stops are sent.
            Assert.True(TrayFixture.WaitFor(() => Scheduler.GetTasks().Count(t => t.IsRunning) == 2
                && File.Exists(Path.Combine(_tray.Service, "uploads", kept.MediaInfo.Id.MediaGuid + ".part"))));
            services.StopTask(kept.Id);
            services.StopTask(dropped.Id);
            Assert.True(TrayFixture.WaitFor(() => !Scheduler.HasRunningTasks));
            Assert.True(kept.Status.SubCode == StatusSubCode.Interrupted && dropped.Status.SubCode == StatusSubCode.Interrupted,
                kept.Status + ", " + dropped.Status);
            // For 1.5 seconds neither interrupted task may start again on its own.
            Assert.False(TrayFixture.WaitFor(() => Scheduler.HasRunningTasks, 1500), "a paused task started again");

            services.StartTask(kept.Id);
            // A removed task must leave the scheduler and the cache, and both its media record and
            // its source file must be gone.
            services.RemoveTask(dropped.Id);
            Assert.True(TrayFixture.WaitFor(() => Done(kept), 30000), "not resumed: " + kept.Status);
            Assert.Equal(data, File.ReadAllBytes(Uploaded(kept)));
            Assert.DoesNotContain(Scheduler.GetTasks(), t => t.Info.Id == dropped.Id);
            Assert.False(SessionManager.Current.UsersCache.Tasks.Contains(dropped));
            Assert.False(File.Exists(Record(dropped)) || File.Exists(dropped.UploadInfo.SourceFile));
        }

        [Fact]
        public void TasksLeftFromTheLastSessionAndHandedOverAtSignInAreQueuedOnce()
        {
            Environment.SetEnvironmentVariable("OBRABEX_TRANSFER_DELAY_MS", "50");
            PackageTask left = NewTask("left", 2500000), handed = NewTask("handed", 2500000);
            byte[] data = File.ReadAllBytes(left.UploadInfo.SourceFile);
            // The left task is started and seen writing its .part file, so it is cached,
            // unfinished, when the next sign-in runs.
            Scheduler.Add(left);
            Assert.True(TrayFixture.WaitFor(() => File.Exists(Path.Combine(_tray.Service, "uploads", left.MediaInfo.Id.MediaGuid + ".part"))));
            // A program told of the sign-in hands its package over at once.
            EventHandler<SessionChangeEventArgs> handOver = (o, a) =>
            {
                // The handler hands the task over only while it is not yet queued, as a program
                // told of the sign-in would do.
                if (a.IsUserSignedIn && Scheduler.GetTasks().All(t => t.Info.Id != handed.Id))
                    TrayServiceFactory.CreateService().ServiceConnection.ProcessPackage(handed);
            };
            SessionManager.SessionChanged += handOver;
            try
            {
                // This sign-in both queues the cached tasks again and raises SessionChanged, which
                // hands the new task over.
                _tray.SignIn("alice", "alice123");
            }
            finally
            {
                // Detaching in finally keeps the handler from handing the task over on later
                // sign-ins.
                SessionManager.SessionChanged -= handOver;
            }
            // For 1.5 seconds no task id may appear twice in the scheduler.
            Assert.False(TrayFixture.WaitFor(() => Scheduler.GetTasks().GroupBy(t => t.Info.Id).Any(g => g.Count() > 1), 1500), "a task is queued twice");
            Assert.True(TrayFixture.WaitFor(() => Done(left) && Done(handed), 30000));
            Assert.Equal(data, File.ReadAllBytes(Uploaded(left)));
        }

        [Fact]
        public void NoMoreUploadsRunAtOnceThanTheSettingAllows()
        {
            // The limit is written to the settings key before SignIn runs again below, so the new
            // session reads it.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(TrayFixture.SettingsKey))
                key.SetValue("MaxUploads", 1);
            try
            {
                SignIn();
                Environment.SetEnvironmentVariable("OBRABEX_TRANSFER_DELAY_MS", "20");
                PackageTask[] tasks = { NewTask("one", 1000000), NewTask("two", 1000000) };
                // Each poll records the highest count of running tasks seen; with a limit of 1,
                // that count must never pass 1.
                int most = 0;
                foreach (PackageTask task in tasks)
                    Scheduler.Add(task);
                Assert.True(TrayFixture.WaitFor(() =>
                {
                    most = Math.Max(most, Scheduler.GetTasks().Count(t => t.IsRunning));
                    return tasks.All(Done);
                }, 30000));
                Assert.Equal(1, most);
            }
            finally
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(TrayFixture.SettingsKey))
                    key.DeleteValue("MaxUploads", false);
            }
        }

        private PackageTask NewTask(string label, int size)
        {
            // The media id carries the signed-in user's organization.
            Guid organization = SessionManager.Current.UserAccountInformation.OrganizationId;
            var task = new PackageTask { MediaInfo = new MediaInfo() };
            task.MediaInfo.Id = new MediaId { MediaGuid = Guid.NewGuid(), OrganizationId = organization };
            task.MediaInfo.Contents.MediaLabel = label;
            if (size > 0)
            {
                // The first ServerUpload mechanism in the decoded DEM policy supplies the upload
                // location and the mechanism itself.
                DataExchangeMechanism dem = SessionManager.Current.Policies.FindAndDecode<DEMPolicy>()
                    .Mechanisms.First(m => m.Type == DEMType.ServerUpload);
                var data = new byte[size];
                // Seeding Random with the size makes the content repeatable for a given size;
                // tests read the bytes back to compare with the upload.
                new Random(size).NextBytes(data);
                string source = Path.Combine(_dir, label + ".bin");
                File.WriteAllBytes(source, data);
                task.UploadInfo = new UploadInfo
                {
                    SourceFile = source,
                    Location = ((ServerUpload_DEMConfiguration)dem.Configuration).Location,
                    DataExchangeMechanism = dem
                };
            }
            return task;
        }

        private string Record(PackageTask task)
        {
            // The test service stores each registration as an XML file named by the media GUID.
            return Path.Combine(_tray.Service, "media", task.MediaInfo.Id.MediaGuid + ".xml");
        }

        private string Uploaded(PackageTask task)
        {
            // The uploaded copy is named label-GUID.switch, for tasks whose location keeps a file
            // name template.
            return Path.Combine(_tray.Service, "uploads", task.MediaInfo.Contents.MediaLabel + "-" + task.MediaInfo.Id.MediaGuid + ".switch");
        }

        /// <summary>Registered, and gone from the scheduler and the user's cache.</summary>
        private bool Done(PackageTask task)
        {
            // The scheduler is matched by task id, and the cache by Contains on the task itself.
            return File.Exists(Record(task)) && Scheduler.GetTasks().All(t => t.Info.Id != task.Id)
                && !SessionManager.Current.UsersCache.Tasks.Contains(task);
        }

        public void Dispose()
        {
            // The delay variable is cleared first so it does not slow the next test.
            Environment.SetEnvironmentVariable("OBRABEX_TRANSFER_DELAY_MS", null);
            // Tasks are removed only when signed in with a scheduler, and only then does it wait
            // for the count to reach zero before signing out.
            if (SessionManager.IsUserSignedIn && Scheduler != null)
            {
                foreach (PackageProcessingTask task in Scheduler.GetTasks())
                    Scheduler.RemoveTask(task.Info.Id);
                TrayFixture.WaitFor(() => Scheduler.Count == 0);
            }
            SessionManager.SignOut();
        }
    }
}
