/*
 * Checks for a newer version of the installed software, optionally installs it, and returns a
 * ReturnCode value as the exit code. Command-line words set four flags. A 30-day limit can skip
 * the check, and a check-only mode can skip installing. Otherwise the user is prompted, unless
 * quiet is set. Errors are shown in a dialog that the user can turn off, then mapped to the thrown
 * UpdaterException's code or to UnknownError.
 */
using System;
using System.Windows.Forms;
using System.Net;

namespace DC2886AUpdater {

    /// <summary>
    /// Positive codes mean a newer version was found or installed, zero means none, and negatives
    /// name the failure that was thrown.
    /// </summary>
    enum ReturnCode : int {
        NewVersionInstalled = 2,
        NewerVersion = 1,
        NoNewerVersion = 0,
        NoRegistryKey = -1,
        NoAssemblyVersion = -2,
        DownloadFailed = -3,
        BadVersionInfoFile = -4,
        InstallFailed = -5,
        UnknownError = -6,
    }

    static class Program
    {
        private const string SupportPOC = "support";
        private const string SupportAddress = "Fabrikam";

        private static bool checkForDate = false;
        private static bool noStatus = false;
        private static bool quiet = false;
        private static bool noInstall = false;

        [STAThread]
        static int Main(string[] arguments)
        {
            // TLS versions are left to the operating system's defaults.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;

            // Matching ignores case, and unknown words are ignored. "quikeval" is checkdate plus
            // nostatus.
            foreach (string argument in arguments) {
                switch (argument.ToLower()) {
                    case "quikeval":
                        checkForDate = true;
                        noStatus = true;
                        break;
                    case "checkdate":
                        checkForDate = true;
                        break;
                    case "nostatus":
                        noStatus = true;
                        break;
                    case "quiet":
                        quiet = true;
                        break;
                    case "noinstall":
                        noInstall = true;
                        break;
                }
            }

            try {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // If the last check was 10 days ago, checkdate runs return NoNewerVersion without
                // any network access for 20 more days.
                DateTime lastCheckAllowed = Properties.Settings.Default.LastCheckedDate + new TimeSpan(30, 0, 0, 0);
                if (checkForDate && DateTime.Now < lastCheckAllowed) {
                    return (int)ReturnCode.NoNewerVersion;
                }
                
                Updater updater = new Updater();
                // Check-only runs return before the date is saved, so they never restart the
                // 30-day window.
                if (noInstall) {
                    return updater.CheckHasNewerVersion() 
                        ? (int)ReturnCode.NewerVersion 
                        : (int)ReturnCode.NoNewerVersion;
                }

                // The date is saved before the check, so it is recorded even if the check later
                // throws.
                Properties.Settings.Default.LastCheckedDate = DateTime.Now;
                Properties.Settings.Default.Save();
                if (updater.CheckHasNewerVersion()) {
                    // quiet installs without asking. Declining the prompt falls through to
                    // NoNewerVersion.
                    if (quiet || (MessageBox.Show("A newer version of this software is available\n" +
                        "the current version is " + updater.LocalVersion +
                        " new version is " + updater.RemoteVersion + ".\n" +
                        "Would you like to install the new version?",
                        "Install Update?",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question
                    ) == DialogResult.Yes)) {
                        updater.InstallNewVersion();
                        return (int)ReturnCode.NewVersionInstalled;
                    }
                }
                else if (!quiet && !noStatus)
                    MessageBox.Show("You have the latest version of this software.");

                return (int)ReturnCode.NoNewerVersion;
            }
            catch (Exception ex) {
                // The dialog appears unless nostatus is set, but a true ShowErrorDialog setting
                // shows it even then.
                if (!noStatus || Properties.Settings.Default.ShowErrorDialog) {
                    ErrorDialog errorDialog = new ErrorDialog();
                    errorDialog.Message =
                        "An error occurred while trying to update the software: " +
                        ex.Message + "\nPlease contact support at " + 
                        SupportAddress + " for assistance.";
                    // The checkbox starts as the inverse of the saved setting, and its final state
                    // is written back.
                    errorDialog.NoFutureMessages = !Properties.Settings.Default.ShowErrorDialog;
                    errorDialog.ShowDialog();
                    Properties.Settings.Default.ShowErrorDialog = !errorDialog.NoFutureMessages;
                    Properties.Settings.Default.Save();
                }

                // Errors outside the UpdaterException subclasses, such as those from the dialog or
                // settings, map to UnknownError.
                return (ex is UpdaterException)
                    ? ((int)((UpdaterException)ex).ReturnCode)
                    : (int)ReturnCode.UnknownError;
            }
        }
    }
}
