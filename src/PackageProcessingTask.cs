/*
 * Drives one queued package through upload and then registration, writing progress, failures and
 * retry counters onto the shared PackageTask record. Run is the entry point: it dispatches on the
 * status code to Upload or Register. Both of those turn any failure into a
 * PackageProcessingException, whose Actions flags tell Run whether to count another attempt, stop
 * retrying, or ask the user to sign in again. TransferProgress relays transfer-engine callbacks
 * into the task's progress record and passes the task's pending cancellation back to the engine.
 * RetrySettings maps an attempt number to a wait interval and returns null for any number outside
 * its list, so an AttemptNo of int.MaxValue never yields an interval.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Authentication;

using Obrabex.Common.Crypto;
using Obrabex.Sdx.Common;
using Obrabex.Sdx.ControlsLibrary.SharedUI;
using Obrabex.Sdx.ControlsLibrary.TaskDialog;
using Obrabex.Sdx.ClientServer.CSLib;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.ClientServer.CommonData;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.Transfers;

namespace Obrabex.SystemTray
{
	#region PackageProcessingTask
	/// <summary>
	/// Wraps a PackageTask record. Every state change except the running flag is written to Info,
	/// so it lives on the shared record rather than in this wrapper.
	/// </summary>
	class PackageProcessingTask
	{
		#region Constructor
		public PackageProcessingTask(PackageTask info)
		{
			if (info == null)
				throw new ArgumentNullException("info");

			Info = info;

			// A task with no status yet starts at registration when there is no UploadInfo, and
			// otherwise at the upload stage.
			if (info.Status == null)
			{
				// Determine current status.
				if (info.UploadInfo == null)
				{
					Info.Status = TaskStatus.RegistrationPending;
				}
				else
					Info.Status = TaskStatus.UploadPending;
			}
		}
		#endregion

		/// <summary>
		/// Lets the caller flag the task before Run starts. Run sets the same flag itself and
		/// clears it in its finally block.
		/// </summary>
		public void MarkAsRunning()
		{
			_isRunning = true;
		}

		#region Properties

		public PackageTask Info { get; private set; }

		bool _isRunning;
		public bool IsRunning { get { return _isRunning; } }

		/// <summary>
		/// Built fresh on each read from the task's media and the current session's user account,
		/// so it reflects whoever is signed in when a template is expanded.
		/// </summary>
		public UploadTemplateExpander TemplateExpander
		{
			get
			{
				return new UploadTemplateExpander
				{
					MediaId = Info.MediaInfo.Id.MediaGuid,
					MediaLabel = Info.MediaInfo.Contents.MediaLabel,
					SwitchId = SessionManager.Current.UserAccountInformation.UserPrincipalName,
					UserId = SessionManager.Current.UserAccountInformation.UserId
				};
			}
		}
		#endregion

		#region Overrides

		/// <summary>
		/// Called to reset the package task in accordance with FIFO retry
		/// behaviour.
		/// </summary>
		public void Reset()
		{
			// Reset to first attempt
			Info.LastAttemptUtc = null;
			Info.AttemptNo = 0;
		}

		/// <summary>
		/// Called by a threadpool thread to continue upload of an in-progress
		/// or interrupted package.
		/// </summary>
		public void Run()
		{
			_isRunning = true;

			// Stamped before any work so that a failed attempt records when it was tried. A
			// successful upload clears it again.
			Info.LastAttemptUtc = DateTime.UtcNow;

			try
			{
				// Only the two processing codes do any work here. Each case reassigns the status,
				// which replaces an instance built with a sub-code such as Interrupted, Failed or
				// Paused from an earlier attempt.
				switch (Info.Status.Code)
				{
					case StatusCode.UploadProcessing:
					{
						Info.Status = TaskStatus.UploadProcessing;

						Upload();

						// Reset to first attempt
						Info.LastAttemptUtc = null;
						// A finished upload resets the retry counters, so the registration stage
						// gets its own full run of attempts.
						Info.AttemptNo = 0;

						// Set registration status.
						Info.Status = TaskStatus.RegistrationPending;
						break;
					}
					case StatusCode.RegistrationProcessing:
					{
						Info.Status = TaskStatus.RegistrationProcessing;

						Register();

						// Complete is reached only when Register returns without throwing.
						Info.Status = TaskStatus.Complete;
						break;
					}
				}
			}
			catch (PackageProcessingCancelledException ex)
			{
				// Cancelled is the sub-code Interrupt writes. In that case only the attempt time
				// is cleared and AttemptNo is left alone. Any other cancellation pins AttemptNo at
				// int.MaxValue, so no retry interval applies.
				if (Info.Status.SubCode == StatusSubCode.Cancelled)
				{
					// Cancel by user.
					Info.LastAttemptUtc = null;
				}
				else
				{
					// Cancelled so never retry.
					Info.AttemptNo = int.MaxValue;
				}

				// When the connection supported resume, the sub-code becomes Interrupted on the
				// same stage code, overwriting Cancelled, so the stage can be picked up again.
				if (ex.CanResume)
				{
					// Interrupted so retry soon.
					Info.Status = new TaskStatus(Info.Status.Code, StatusSubCode.Interrupted);
				}
			}
			catch (PackageProcessingException ex)
			{
				Trace.WriteLine("Package Task failed");
				Trace.WriteLine(ex.ToString());

				// The stage code is kept and only the sub-code becomes Failed, so a retry
				// re-enters the same stage.
				Info.Status = new TaskStatus(Info.Status.Code, StatusSubCode.Failed)
				{
					ErrorMessage = ex.Message,
				};

				// Retry adds one attempt; without it AttemptNo is pinned at int.MaxValue. For
				// example, an invalid-credential failure in Register carries Retry | SignOut, so
				// AttemptNo goes from 2 to 3 and the sign-in dialog is also posted.
				if ((ex.Actions & PackageProcessingExceptionAction.Retry) != 0)
					Info.AttemptNo++;
				else
					Info.AttemptNo = int.MaxValue;

				if ((ex.Actions & PackageProcessingExceptionAction.SignOut) != 0)
				{
					// Posted to the tray application context so the dialog runs there instead of
					// on this worker thread. Run does not wait for it.
					SdxTrayApplicationContext.Current.Post(x =>
					{
						HandleSignInAction(Info.MediaInfo.Contents.MediaLabel);
					}, null);
				}

			}
			finally
			{
				_isRunning = false;
			}
		}

		/// <summary>
		/// Put the package part way through processing.
		/// </summary>
		public void Pause()
		{
			Info.Status = new TaskStatus(Info.Status.Code, StatusSubCode.Paused);
		}

		public void Remove()
		{
			Info.Status = TaskStatus.Removed;
		}

		/// <summary>
		/// Maps registration failures onto retry policy. Network errors are retried.
		/// ConnectionPointException fails for good with its own message. Invalid credentials are
		/// retried and also request sign-in. Anything else is an internal error with no retry.
		/// </summary>
		void Register()
		{
			try
			{
				SessionManager.Current.RegisterPackage(Info.MediaInfo);
			}
			catch (System.Net.WebException ex)
			{
				throw new PackageProcessingException(PackageProcessingExceptionAction.Retry,
					"Failed to connect to switch server", ex);
			}
			catch(ConnectionPointException ex)
			{
				throw new PackageProcessingException(PackageProcessingExceptionAction.None,
					ex.Message, ex);
			}
			catch(Exception ex)
			{
				if(ex is System.Security.Authentication.InvalidCredentialException)
				{
					throw new PackageProcessingException(PackageProcessingExceptionAction.Retry | 
						PackageProcessingExceptionAction.SignOut, ex.Message, ex);
				}

				throw new PackageProcessingException(PackageProcessingExceptionAction.None,
					"Internal Error", ex);
			}
		}

		/// <summary>
		/// Computes the target filenames once. Computes part hashes once when the server-upload
		/// mechanism asks for hashing, and may ask the session for a confirmed location. It then
		/// runs the transfer through a connection from ConnectionFactory and records the download
		/// and upload URLs. Filenames and Parts are stored on Info, so a retry reuses them instead
		/// of recomputing.
		/// </summary>
		void Upload()
		{
			// Declared outside the try so the catch blocks can tell the cancellation exception
			// whether the stage may resume. It stays false if the failure happens before the
			// connection is created.
			bool supportResume = false;

			try
			{
				Trace.WriteLine("Starting upload " + Info.MediaInfo.Id.MediaGuid.ToString());

				if (Info.UploadInfo == null)
					throw new InvalidOperationException("UploadInfo not set");

				var uploadInfo = Info.UploadInfo;

				Trace.WriteLine("[Task:Upload] location: " + uploadInfo.Location.Server.UriString);

				var source = new FileInfo(Info.UploadInfo.SourceFile);
				if (!source.Exists)
					throw new FileNotFoundException("Source file not found: " + source.FullName);

				var location = uploadInfo.Location;

				if (Info.Filenames == null)
				{
					var filenames = new UploadFilenames();
					
					// Without a package filename template the source file's own name is used.
					// TempFilename stays null when there is no temp template.
					if (location.PackageFilenameTemplate != null)
						filenames.Filename = TemplateExpander.ExpandTemplate(location.PackageFilenameTemplate, true);
					else
						filenames.Filename = source.Name;

					if (location.TempFilenameTemplate != null)
						filenames.TempFilename = TemplateExpander.ExpandTemplate(location.TempFilenameTemplate, true);
					
					Info.Filenames = filenames;
				}

				bool confirmUploadLocation = false;
				// Hashing and part splitting happen only for the ServerUpload mechanism with at
				// least one hash algorithm. Other mechanisms go straight to the connection with
				// Parts left as it was.
				if (uploadInfo.DataExchangeMechanism.Type == DEMType.ServerUpload &&
					uploadInfo.DataExchangeMechanism.HashAlgorithms != DEMHashAlgorithms.None)
				{
					var dem = Info.UploadInfo.DataExchangeMechanism.Configuration as ServerUpload_DEMConfiguration;

					if (Info.Parts == null)
					{
						// A part size is recorded only when the file is larger than it. With a 5
						// MB part size, a 3 MB file gets null and a 12 MB file keeps 5 MB.
						Info.MediaInfo.Contents.UploadPartSize = (
							dem.UploadPartSize >= source.Length ?
								null :
								dem.UploadPartSize);

						Trace.WriteLine("Calculating parts hash info");
						var cache = new UploadPartCache();
						using (var s = source.OpenRead())
						{
							cache.Parts = Info.MediaInfo.Contents.CalculateHashesAndUploadParts(s,
								uploadInfo.DataExchangeMechanism.HashAlgorithms,
								Info.MediaInfo.Contents.UploadPartSize, null);
						}

						Info.Parts = cache;
					}

					// The confirmed location replaces only the local variable;
					// Info.UploadInfo.Location keeps the original. The download URL below is built
					// from the confirmed one, and the authentication handler reads the original.
					if (dem.ConfirmUploadLocation)
					{
						confirmUploadLocation = true;

						Trace.WriteLine("Confirm upload location");

						// Allocate new upload location.
						location = SessionManager.Current.ConfirmUploadLocation(
							uploadInfo.DataExchangeMechanism.Type,
							Info.MediaInfo.Id,
							Info.MediaInfo.Properties,
							Info.MediaInfo.Contents);
					}
				}

				Trace.WriteLine("Upload location = " + location.Server.UriString);

				var conn = ConnectionFactory.Create(location);

				supportResume = conn.SupportResume;

				// Multi-part per-part details and the final completion are fetched from the
				// session's service connection when the connection raises these events.
				conn.GetPartInfo += new EventHandler<GetMultiPartInfoEventArgs>((o,a) =>
				{
					a.Info = SessionManager.Current.ServiceConnection.MultiPartGetUpload(a.Uri, null,
						a.PartIndex, a.Part);
				});

				conn.CompleteMultiPart += new EventHandler<CompleteMultiPartEventArgs>((o,a) =>
				{
					a.Info = SessionManager.Current.ServiceConnection.MultiPartComplete(a.Uri, a.Parts);
				});

				using (var inputStream = source.OpenRead())
				{
					// Progress is read from the users cache so that a resumable connection
					// continues from the stored DoneBytes, or from 0 when none is stored. A
					// connection without resume support always restarts at zero.
					var taskProgress = SessionManager.Current.UsersCache.TaskProgress.Get(Info,
						PackageProgressType.UploadProgress);

					if(!conn.SupportResume)
						taskProgress.DoneBytes = 0;

					var tInfo = new TransferInfo(
						Info.Parts == null ? null : Info.Parts.Parts,
						inputStream,
						taskProgress.DoneBytes.HasValue ? taskProgress.DoneBytes.Value : 0)
					{
						UploadFilename = Info.Filenames.Filename,
						TempFilename = Info.Filenames.TempFilename,
						UploadLocationConfirmed = confirmUploadLocation
					};

					// Only a SHA-1 entry from the computed hash info is handed to the transfer;
					// other algorithms are ignored.
					if(Info.MediaInfo.Contents.HashInfo != null)
					{
						var info = Array.Find(Info.MediaInfo.Contents.HashInfo,
							o => o.Algorithm == DEMHashAlgorithms.Sha1);

						if (info != null)
						{
							tInfo.HashInfo = info.Value;
						}
					}

					conn.Upload(tInfo, new TransferProgress(Info, taskProgress));
					// The progress record is removed only after a successful transfer. If Upload
					// throws, it stays in place and keeps DoneBytes for a resumable retry.
					SessionManager.Current.UsersCache.TaskProgress.Remove(taskProgress);
				}

				Info.MediaInfo.Properties.DownloadUrl = TemplateExpander.GetDownloadUrl(location);
				// Convert upload url to something more useful.
				Info.MediaInfo.Contents.UploadUrl = UploadTemplateExpander.CombineUrl(location.Server.UriString,
					Info.Filenames.Filename);
			}
			catch (System.Net.WebException ex)
			{
				// Test for SSL/TLS certificate failure.
				if (ex.Status == System.Net.WebExceptionStatus.TrustFailure)
				{
					// Certificate trust failures are not retried, because new attempts would meet
					// the same certificate.
					throw new PackageProcessingException(PackageProcessingExceptionAction.None,
					"SSL certificate validation failed", ex);
				}

				if (ex.Status == System.Net.WebExceptionStatus.RequestCanceled)
					throw new PackageProcessingCancelledException(supportResume);

				throw new PackageProcessingException(PackageProcessingExceptionAction.Retry,
					"Failed to connect to remote server", ex);
			}
			catch (Exception ex)
			{
				if (ex is OperationCanceledException ||
					(ex is System.Net.WebException &&
					(ex as System.Net.WebException).Status == System.Net.WebExceptionStatus.RequestCanceled))
				{
					throw new PackageProcessingCancelledException(supportResume);
				}

				// Stream and socket errors are treated as connection failures and retried.
				if (ex is IOException || ex is System.Net.Sockets.SocketException)
				{
					throw new PackageProcessingException(PackageProcessingExceptionAction.Retry,
						"Failed to connect to remote server", ex);
				}

				if (ex is System.Security.Authentication.AuthenticationException)
				{
					var uploadLocation = Info.UploadInfo.Location;

					// A credential prompt is offered only when the server is set to prompt or its
					// credentials ask for one. Otherwise the failure is retried and sign-in is
					// requested.
					if ((uploadLocation.Server.AuthenticationType &
						SdxAuthenticationType.PromptForCredentials) != 0 ||
						(uploadLocation.Server.Credentials != null &&
						uploadLocation.Server.Credentials.ShouldPromptForCredentials))
					{
						// Need to display a UI prompt

						var creds = PromptForCredentials(uploadLocation.Server);
						// New credentials are stored on the original location and Upload runs
						// again from the top, reusing the filenames and parts already on Info.
						// Each further authentication failure prompts again. When no credentials
						// come back, control falls through to the sign-in failure.
						if (creds != null)
						{
							Info.UploadInfo.Location.Server.Credentials = creds;

							// New credentials so retry upload
							Upload();

							return;
						}
					}

					throw new PackageProcessingException(PackageProcessingExceptionAction.
						Retry | PackageProcessingExceptionAction.SignOut,
						"Authentication failed " + ex.Message, ex);
				}

				// Transfer-engine errors are not retried, and their message is kept.
				if (ex is TransferException)
				{
					throw new PackageProcessingException(PackageProcessingExceptionAction.None,
						ex.Message, ex);
				}

				throw new PackageProcessingException(PackageProcessingExceptionAction.None,
						"Internal Error", ex);
			}
		}

		#endregion

		#region Helpers

		/// <summary>
		/// Interrupt the current task.
		/// </summary>
		internal void Interrupt()
		{
			// Rewrites only the sub-code. Run's cancellation handler reads this sub-code to
			// recognise a cancel by the user.
			Info.Status = new TaskStatus(Info.Status.Code, StatusSubCode.Cancelled);
		}

		/// <summary>
		/// Prompt the user for new credentials.
		/// </summary>
		/// <param name="server"></param>
		static SdxNetworkCredential PromptForCredentials(ServerLocation server)
		{
			// Blocks the calling worker thread until the dialog posted to the tray context
			// finishes. The event is set in finally, so the wait ends even when the dialog is
			// cancelled or throws, and then creds stays null.
			var evt = new System.Threading.ManualResetEvent(false);
			SdxNetworkCredential creds = null;

			// Wait for user input.
			SdxTrayApplicationContext.Current.Post(o =>
				{
					try
					{
						// Use apshared dialog.
						var dialog = new CredentialsDialog(server.Uri);

						// attempt to restore last known username.
						if (server.Credentials != null)
						{
							// Pre-fills the dialog with the last known username for this server.
							dialog.Username = server.Credentials.UserName;
						}

						dialog.PromptForCredentials(IntPtr.Zero);
						creds = new SdxNetworkCredential
						{
							UserName = dialog.Username,
							Domain = dialog.Domain,
							Password = Secret.FromString(dialog.Password),
							AuthenticationType = SdxAuthenticationType.Ntlm |
								SdxAuthenticationType.ButForceNew |
								SdxAuthenticationType.PromptForCredentials
						};
					}
					catch (OperationCanceledException) 
					{
					}
					finally
					{
						evt.Set();
					}
				}, null);

			evt.WaitOne();
			evt.Close();

			return creds;
		}

		/// <summary>
		/// Handles a retry action that requires the user to sign in again
		/// </summary>
		/// <param name="packageLabel"></param>
		static void HandleSignInAction(string packageLabel)
		{
			// The ids are matched against TaskDialogResult after the dialog closes.
			const int signInButtonId = 101;
			const int cancelButtonId = 102;

			SdxTaskDialog taskDialog = new SdxTaskDialog(TaskDialogIcon.Error, "Package processing failed",
				string.Format("Unable to process package \"{0}\" your username or password was incorrect to try again you" +
				" will need to re-sign in to switch", packageLabel));

			taskDialog.Buttons.Add(new TaskDialogButton(signInButtonId, "Sign in now"));
			taskDialog.Buttons.Add(new TaskDialogButton(cancelButtonId, "Cancel"));
			taskDialog.ShowInTaskbar = true;
			taskDialog.UseCommandLinks = true;
			taskDialog.FormStartPosition = System.Windows.Forms.FormStartPosition.CenterScreen  ;
			taskDialog.ShowDialog();

			// Only the sign-in button signs out and opens the login screen. Cancel leaves the
			// session as it is.
			if (taskDialog.TaskDialogResult == signInButtonId)
			{
				// Sign out
				SessionManager.SignOut();
				SdxTrayApplicationContext.Current.ShowLoginScreen(string.Empty, null);
			}
		}
		#endregion

	}
	#endregion

	#region PackageTaskEventArgs
	internal class PackageTaskEventArgs : EventArgs
	{
		public PackageTaskEventArgs(PackageTask task)
		{
			if (task == null)
				throw new ArgumentNullException("task");

			Task = task;
		}

		public PackageTask Task { get; private set; }
	}
	#endregion

	#region PackageProcessingException
	/// <summary>
	/// Carries the Actions flags that Run reads to decide on retry counting and sign-in. The
	/// one-argument constructor uses the message "Internal Error".
	/// </summary>
	class PackageProcessingException : ApplicationException
	{
		public PackageProcessingException(PackageProcessingExceptionAction actions)
			: this(actions, "Internal Error")
		{
		}

		public PackageProcessingException(PackageProcessingExceptionAction actions,
			string message)
			: this(actions, message, null)
		{
		}

		public PackageProcessingException(PackageProcessingExceptionAction actions,
			string message, Exception inner)
			: base(message, inner)
		{
			Actions = actions;
		}

		public PackageProcessingExceptionAction Actions { get; private set; }
	}

	/// <summary>
	/// Always carries no actions. CanResume records whether the connection supported resume when
	/// the cancel happened, and Run uses it to choose the Interrupted sub-code.
	/// </summary>
	class PackageProcessingCancelledException : PackageProcessingException
	{
		public PackageProcessingCancelledException(bool canResume)
			: base(PackageProcessingExceptionAction.None, "Cancelled")
		{
			CanResume = canResume;
		}

		public bool CanResume { get; private set; }
	}
	#endregion

	#region TransferProgress
	/// <summary>
	/// Wrapper class that wraps the core transfer engine progress handler.
	/// </summary>
	class TransferProgress : ITransferProgress
	{
		PackageTask _task;
		PackageTaskProgress _taskProgress;
		/// <summary>
		/// Started on the Starting state, so the elapsed time passed to Update measures time since
		/// the transfer began.
		/// </summary>
		Stopwatch _stopWatch = new Stopwatch();

		public TransferProgress(PackageTask task, PackageTaskProgress taskProgress)
		{
			if (taskProgress == null)
				throw new ArgumentNullException("taskProgress");

			if (task == null)
				throw new ArgumentNullException("task");

			_task = task;
			_taskProgress = taskProgress;
		}

		#region ITransferProgress Members

		/// <summary>
		/// Called by the transfer engine at each state. In every state the answer is the task's
		/// PendingCancellation flag, not its status.
		/// </summary>
		public bool ShouldCancel(State currentState, long totalSize, long done, long offset,
			int partIndex)
		{
			switch (currentState)
			{
				case State.Starting:
					_taskProgress.State = PackageTaskState.InProgress;
					_stopWatch.Start();
					break;

				case State.Progress:
					_taskProgress.Update(totalSize, done, offset, _stopWatch.Elapsed);
					break;

				case State.Completed:
					_stopWatch.Stop();
					break;
			}

			return _task.PendingCancellation;
		}

		#endregion
	}
	#endregion

	#region RetrySettings
	class RetrySettings
	{
		readonly List<TimeSpan> _intervals = new List<TimeSpan>();

		public RetrySettings(IEnumerable<TimeSpan> intervals)
		{
			if (intervals == null)
				throw new ArgumentNullException("intervals");

			_intervals.AddRange(intervals);
		}

		/// <summary>
		/// attemptNo indexes the interval list directly. With intervals of 1, 5 and 30 minutes,
		/// attempt 0 gives 1 minute and attempt 2 gives 30. Attempt 3 or any negative number
		/// returns null.
		/// </summary>
		public TimeSpan? GetInterval(int attemptNo)
		{
			if (attemptNo >= 0 && _intervals.Count > attemptNo)
			{
				return _intervals[attemptNo];
			}

			return null;
		}
	}
	#endregion
}
