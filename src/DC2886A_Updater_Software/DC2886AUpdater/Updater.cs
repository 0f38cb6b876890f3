using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace DC2886AUpdater {

    /// <summary>
    /// Owns a temporary directory that is deleted on Dispose or finalization.
    /// </summary>
    class Updater : IDisposable {

        private const string ClassID = "D7871";
        private static readonly string URL = Properties.Settings.Default.UpdateURL;

        private string remoteClassID;
        private string remoteLocation;
        private Version remoteVersion;
        private Version localVersion;
        private string tempDir;
        private bool isDisposed;

        private string getTemporaryDirectory() {
            string tempDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(tempDirectory);
            return tempDirectory;
        }

        /// <summary>
        /// The initialization retrieves the most recently available version-info from the
        /// update server, and it retrieves the current locally-installed version
        /// from the Windows Registery.  It is possible for the initialization to throw an
        /// exception if anything goes wrong (see the subclasses of ApplicationException at
        /// the bottom of this file).  Otherwise the data members remoteVersion and
        /// localVersion will be set and subscequent calls to CheckHasNewerVersion() or
        /// InstallNewVersion() will possibly be made.
        /// </summary> 
        public Updater() {
            // The temp directory must exist before getRemoteInfo downloads into it.
            tempDir = getTemporaryDirectory();
            getRemoteInfo();
            getLocalVersion();
        }

        /// <summary>
        /// The most recently available version-number from the update server.
        /// </summary>
        public Version RemoteVersion {
            get { return remoteVersion; }
        }

        /// <summary>
        /// The current locally-installed version.
        /// </summary>
        public Version LocalVersion {
            get { return localVersion; }
        }

        /// <summary>
        /// True if RemoteVersion is greater than LocalVersion.
        /// </summary>
        public bool CheckHasNewerVersion() {
            if (remoteVersion.Major > localVersion.Major) {
                return true;
            } else if (remoteVersion.Major == localVersion.Major) {
                if (remoteVersion.Minor > localVersion.Minor) {
                    return true;
                } else if (remoteVersion.Minor == localVersion.Minor) {
                    if (remoteVersion.Build > localVersion.Build) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// If RemoteVersion is greater than LocalVersion, then the most recent version is
        /// downloaded and installed, replacing the currently installed version.  Otherwise
        /// nothing happens.
        /// </summary>
        public void InstallNewVersion() {
            if (CheckHasNewerVersion()) {
                runInstaller();
            }
        }

        /// <summary>
        /// Retrieves the current locally-installed version.  It is possible for the
        /// method to throw an execption if anything goes wrong (generally if the
        /// software isn't installed).  Otherwise, the function will return normally.
        /// </summary>
        private void getLocalVersion() {
            string location;

            // If the key is absent, the 32-bit view under Wow6432Node is tried next. The exception
            // names only the first path.
            string regKey = @"Software\Linear Technology\D7871";
            RegistryKey key = Registry.LocalMachine.OpenSubKey(regKey);
            if (key == null) {
                key = Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\Linear Technology\D7871");
            }
            if (key == null) {
                throw new RegistryKeyNotFoundException(regKey);
            }

            // If this value is missing it is null, and GetVersionInfo then throws. That surfaces
            // as AssemblyVersionFailedException.
            location = key.GetValue("Location") as string;

            FileVersionInfo versionInfo;
            try {
                versionInfo = FileVersionInfo.GetVersionInfo(location);
            }
            catch {
                throw new AssemblyVersionFailedException(location);
            }

            // Build a three-part version so it lines up with what CheckHasNewerVersion compares.
            localVersion = new Version(
                versionInfo.ProductMajorPart,
                versionInfo.ProductMinorPart,
                versionInfo.ProductBuildPart
            );
        }

        private void getRemoteInfo() {
            string tempFile;

            try {
                tempFile = Path.Combine(tempDir, "remoteInfo.txt");
                // The remote file is comma-separated: class ID, installer location, version.
                // Fields beyond the third are ignored.
                Downloader.DownloadFile(URL, tempFile, "Checking Contoso servers for available updates.", "Software Updates");
            }
            catch {
                throw new DownloadFailedException(URL);
            }
            string tempFileContents = File.ReadAllText(tempFile);
            File.Delete(tempFile);
            string[] remoteInfoArray = tempFileContents.Split(new char[] { ',' });

            if (remoteInfoArray.Length < 3) {
                throw new InvalidVersionInfoFileException();
            }

            remoteClassID = remoteInfoArray[0].Trim();
            remoteLocation = remoteInfoArray[1].Trim();

            try {
                // The version must parse with Version(string): two to four numeric parts, such as
                // "2.1.5".
                remoteVersion = new Version(remoteInfoArray[2].Trim());
            }
            catch {
                throw new InvalidVersionInfoFileException();
            }
        }

        private void runInstaller() {
            // The installer is saved in the temp directory under its remote file name;
            // ".../setup.exe" becomes "<tempDir>\setup.exe".
            string localTarget = Path.Combine(tempDir, Path.GetFileName(remoteLocation));

            try {
                Downloader.DownloadFile(
                    remoteLocation,
                    localTarget,
                    "Downloading latest software version."
                );
            }
            catch {
                throw new DownloadFailedException(URL);
            }

            try {
                Process installerProcess = Process.Start(localTarget);
                // Blocks until the installer exits, so this method returns only after installation
                // ends.
                installerProcess.WaitForExit();
            }
            catch {
                throw new InstallFailedException(localTarget);
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~Updater() {
            Dispose(false);
        }

        /// <summary>
        /// Recursively deletes the temp directory and its contents. The isDisposed flag makes
        /// repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (isDisposed)
                return;

            Directory.Delete(tempDir, true);
            isDisposed = true;
        }

    }

    /// <summary>
    /// Base for updater errors. Main uses ReturnCode as the process exit code.
    /// </summary>
    class UpdaterException : ApplicationException {
        private ReturnCode returnCode;

        public ReturnCode ReturnCode {
            get {
                return returnCode;
            }
        }

        public UpdaterException(string msg, ReturnCode returnCode) : base (msg) {
            this.returnCode = returnCode;
        }
    }

    class RegistryKeyNotFoundException : UpdaterException {
        public RegistryKeyNotFoundException(string keyLoc) :
            base("Could not find Registry Key \"" + keyLoc + "\"", ReturnCode.NoRegistryKey) {
        }
    }

    class AssemblyVersionFailedException : UpdaterException {
        public AssemblyVersionFailedException(string fileLoc) :
            base("Failed to get Version information from file \"" + fileLoc + "\"", ReturnCode.NoAssemblyVersion) {
        }
    }

    class DownloadFailedException : UpdaterException {
        public DownloadFailedException(string url) :
            base("Failed to download file from \"" + url + "\"", ReturnCode.DownloadFailed) {
        }
    }

    class InvalidVersionInfoFileException : UpdaterException {
        public InvalidVersionInfoFileException() :
            base("Version Info file was invalid.", ReturnCode.BadVersionInfoFile) {
        }
    }

    class InstallFailedException : UpdaterException {
        public InstallFailedException(string installer) :
            base("Failed to install update using \"" + installer + "\"",
                ReturnCode.InstallFailed) {
        }
    }

}
