/*
 * Exposes a COM object that lets an unmanaged caller open a package, query its metadata and
 * restrictions, and extract it to a folder. OpenPackage must come first: it runs the container
 * opener under the parent window set by SetParentHwnd and stores the reader, media access info and
 * label that the other methods read. Extraction and the count and size getters throw while no
 * reader is held, whereas GetCreatedBy, GetDescription and HasRestriction fall back to an empty
 * string or false. Caught failures are traced and their message is kept for GetLastError.
 */
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.Container;
using Obrabex.Sdx.Controls;
using Obrabex.Sdx.Project.Container;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;


namespace Obrabex.SystemTray.Com {
    /// <summary>
    /// With no generated class interface, COM clients reach this object only through the interfaces
    /// it implements, such as IPackageExtractor.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [ProgId("Obrabex.PackageExtractor")]
    [Guid(ComGuids.ComPackageExtractor)]
    public class ComPackageExtractor : MarshalByRefObject, IPackageExtractor, IDisposable {
        /// <summary>
        /// Filled by OpenPackage from the opener; while null, HasRestriction, GetCreatedBy and
        /// GetDescription report no data.
        /// </summary>
        MediaAccessInfo _mediaAccessInfo;

        /// <summary>
        /// Set only in the catch blocks of OpenPackage and ExtractPackage and never cleared, so
        /// after a later success it can still hold an earlier failure.
        /// </summary>
        string _error;
        string _packageLabel;
        // store parent window handle so can pass to dialog
        IntPtr _parentHwnd;
        /// <summary>
        /// Must be non-null before ExtractPackage, GetFolderCount, GetFileCount or GetSizeBytes is
        /// called.
        /// </summary>
        IContainerReader _reader;

        public ComPackageExtractor() {
            Trace.WriteLine("ComPackageExtractor");
        }
        
        /// <summary>
        /// Every dialog this object shows is parented to this handle, so it has to be set before
        /// OpenPackage or ExtractPackage for them to use it.
        /// </summary>
        public void SetParentHwnd(IntPtr hwnd) {
            _parentHwnd = hwnd;
        }

            
        public OpenPackageResult OpenPackage(string packagePath) {
            Trace.WriteLine("[ComPackageExtractor::OpenPackage] Path=" + packagePath);
        
            // The sign-in check runs before any UI is shown, so a signed-out caller gets an
            // exception and the stored reader is left untouched.
            if (!SessionManager.IsUserSignedIn) {
                throw new TrayApplicationException("User not signed in");
            }

            try {
                // If the opener throws, Close below is never reached and the earlier reader stays
                // open and in place.
                var opener = ComUiHelper.GetContainerOpener();
                opener.OpenContainer(packagePath, new SdxWindowWrapper(_parentHwnd));
                // Closes and replaces any earlier reader. A null reader is reported as Cancelled.
                Close();
                _reader = opener.Reader;
                _mediaAccessInfo = opener.MediaAccessInfo;
                _packageLabel = opener.PackageLabel;

                return _reader != null ? OpenPackageResult.Ok : OpenPackageResult.Cancelled;

            } catch (Exception e) {
                // Every failure is wrapped in one generic exception for the COM caller, while the
                // original message is kept in _error.
                Trace.WriteLine("[ComPackageExtractor::OpenPackage] Exception");
                Trace.WriteLine(e.ToString());
                _error = e.Message;

                throw new TrayApplicationException("Error extracting files", e);
            }
        }

        /// <summary>
        /// Blocks until ComUiHelper.ExtractContainer finishes on the UI thread; on failure the
        /// message is recorded and the original exception is rethrown unwrapped.
        /// </summary>
        public bool ExtractPackage(string destFolder) {
            if (_reader == null) {
                throw new TrayApplicationException("Need to call Open before Extract");
            }
            try {
                ComUiHelper.ExtractContainer(_reader, destFolder, new SdxWindowWrapper(_parentHwnd));
                return true;
            } catch (Exception e) {
                Trace.Write("[ComPackageExtractor:ExtractPackage] Failed");
                Trace.WriteLine(e.ToString());
                _error = e.Message;
                throw;
            }
        }


        /// <summary>
        /// Starts sdxcreator.exe from the application base directory with the quoted package path
        /// as its argument, and returns without waiting for it.
        /// </summary>
        public void ViewPackage(string packagePath, bool deleteOnClose) {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sdxcreator.exe");
            Process.Start(path, "\"" + packagePath + "\"");
        }

        public void Close() {
            if (_reader != null) {
                _reader.Close();
            }
        }

        /// <summary>
        /// Ids match case-insensitively under the current culture, the first match decides, and
        /// only the exact value "1" counts as set. Example: with {Id "Print", Value "1"},
        /// HasRestriction("print") is true; a value of "true" or an absent id gives false.
        /// </summary>
        public bool HasRestriction(string restriction) {
            bool result = false;
            if (_mediaAccessInfo != null && _mediaAccessInfo.RestrictionList.Length > 0) {
                foreach (Restriction r in _mediaAccessInfo.RestrictionList) {
                    if (r.Id.Equals(restriction, StringComparison.CurrentCultureIgnoreCase)) {
                        result = r.Value.Equals("1");
                        break;
                    }
                }
            }
            return result;
        }


        public string GetLastError() {
            return _error;
        }

        public string GetPackageLabel() {
            return _packageLabel;
        }

        public string GetCreatedBy() {
            if (_mediaAccessInfo == null) {
                return String.Empty;
            }

            return _mediaAccessInfo.CreatorInfo.DisplayName;
        }

        public string GetDescription() {
            if (_mediaAccessInfo == null) {
                return String.Empty;
            }

            return _mediaAccessInfo.Description;
        }

        public long GetFolderCount() {
            if (_reader == null) {
                throw new TrayApplicationException("Package is not open");
            }
            return _reader.FolderCount;
        }

        public long GetFileCount() {
            if (_reader == null) {
                throw new TrayApplicationException("Package is not open");
            }
            return _reader.FileCount;
        }

        public long GetSizeBytes() {
            if (_reader == null) {
                throw new TrayApplicationException("Package is not open");
            }
            return _reader.Size;
        }



        /// <summary>
        /// The finalizer passes false, so the reader is closed only by an explicit Dispose and
        /// never from the finalizer thread.
        /// </summary>
        ~ComPackageExtractor() {
            Dispose(false);
        }


        #region IDisposable Members

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                if (_reader != null) {
                    _reader.Close();
                }
            }
        }

        #endregion

    }
}
