/*
 * End-to-end tests run the updater as a mono child process inside a fresh temporary folder, each
 * test with its own registry, user-settings folder and loopback port. The constructor copies the
 * program, points its config at a version file on that port and writes the registry key holding
 * the program's location. startServer launches a bash script that serves files on the port and
 * records its stderr, which versionFileRequests counts. Tests choose what is served, run the
 * program with arguments, then check exit codes, the installer's log and user.config. Dispose
 * stops the server and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace DC2886AUpdater.Tests {

    /// <summary>
    /// Runs DC2886AUpdater.exe as its users do, a child process under mono, against the update-server
    /// stand-in of stubs/, with a registry and user settings of the test's own.
    /// </summary>
    public class ProgramTests : IDisposable {

        /// <summary>
        /// Resolves six levels above the test binaries' folder to the folder holding server.sh.
        /// </summary>
        private static readonly string Stubs = Path.GetFullPath(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../../stubs"));

        /// <summary>
        /// Per-test temporary folder; everything the program reads or writes lives under it,
        /// including the registry and user.config, and Dispose deletes it.
        /// </summary>
        private string work;
        private string exe;
        private int port;
        private Process server;
        /// <summary>
        /// Server stderr lines, appended from the reader thread, so every access locks on it.
        /// </summary>
        private StringBuilder requests = new StringBuilder();
        /// <summary>
        /// One start info reused by every run; tests add environment variables such as http_proxy
        /// to it before starting the program.
        /// </summary>
        private ProcessStartInfo program;

        public ProgramTests() {
            work = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(work, "data"));
            exe = Path.Combine(work, "DC2886AUpdater.exe");
            foreach (string file in new string[] { "DC2886AUpdater.exe", "DC2886AUpdater.exe.config", "libwininet.so" }) {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(work, file));
            }

            // Binding to port 0 lets the OS pick a free port; the listener is stopped at once so
            // the server script can bind the same number.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Replaces every <value> element in the copied config with the version-file URL on
            // that port, so the program asks the local server.
            File.WriteAllText(exe + ".config", Regex.Replace(File.ReadAllText(exe + ".config"),
                "<value>.*</value>", "<value>http://127.0.0.1:" + port + "/software/version/D7871.txt</value>"));

            // Registers the copied exe as the location; ErrorsEndWithTheirReturnCodes changes or
            // deletes this key to get other exit codes.
            writeKey(exe);
            program = new ProcessStartInfo("mono", "\"" + exe + "\"");
            program.UseShellExecute = false;
            program.WorkingDirectory = work;
            // Mono's registry reads keys from this folder, and user.config is looked for under
            // XDG_DATA_HOME by userConfig.
            program.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(work, "registry");
            program.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(work, "data");
        }

        public void Dispose() {
            stopServer();
            Directory.Delete(work, true);
        }

        private void writeKey(string location) {
            // One folder per key with a values.xml holding the string value Location; calling this
            // again overwrites that value.
            string key = Path.Combine(work, "registry/LocalMachine/software/linear technology/d7871");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"),
                "<values><value name=\"Location\" type=\"string\">" + location + "</value></values>");
        }

        private void startServer(string version) {
            server = new Process();
            // Arguments are the advertised version, the port and the folder to serve from, with
            // paths quoted for spaces.
            server.StartInfo = new ProcessStartInfo("bash",
                "\"" + Stubs + "/server.sh\" " + version + " " + port + " \"" + work + "/served\"");
            server.StartInfo.UseShellExecute = false;
            server.StartInfo.RedirectStandardError = true;
            server.ErrorDataReceived += (sender, e) => { lock (requests) { requests.AppendLine(e.Data); } };
            server.Start();
            server.BeginErrorReadLine();
            // Polls every 200 ms until a connection succeeds, failing the test after 60 s if the
            // script never listens.
            for (DateTime end = DateTime.Now.AddSeconds(60); ; System.Threading.Thread.Sleep(200)) {
                try {
                    new TcpClient("127.0.0.1", port).Close();
                    return;
                }
                catch (SocketException) {
                    Assert.True(DateTime.Now < end, "the update server did not start");
                }
            }
        }

        private void stopServer() {
            // Covers a test that never started a server and one that already stopped it, since
            // Dispose calls this again.
            if (server != null && !server.HasExited) {
                server.Kill();
                server.WaitForExit();
            }
        }

        private void advertise(string versionFile) {
            // Lines used here read "D7871, installer URL, version"; leaving the URL out makes the
            // program exit 252.
            File.WriteAllText(Path.Combine(work, "served/software/version/D7871.txt"), versionFile);
        }

        private int versionFileRequests() {
            lock (requests) {
                // Counts version-file GET lines logged so far; for example a hideErrorDialog run
                // plus one test run gives 2.
                return Regex.Matches(requests.ToString(), "GET /software/version/D7871.txt").Count;
            }
        }

        private Process start(string arguments) {
            // The exe path is repeated because setting Arguments replaces the one set in the
            // constructor.
            program.Arguments = "\"" + exe + "\" " + arguments;
            return Process.Start(program);
        }

        private int run(string arguments) {
            Process process = start(arguments);
            // A run over 60 s is taken to be waiting on a window; killing it keeps the test from
            // hanging.
            if (!process.WaitForExit(60000)) {
                process.Kill();
                Assert.Fail("DC2886AUpdater " + arguments + " waited for a person");
            }
            return process.ExitCode;
        }

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(string name);

        [DllImport("libX11.so.6")]
        private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);

        [DllImport("libX11.so.6")]
        private static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, long[] xevent);

        [DllImport("libX11.so.6")]
        private static extern int XCloseDisplay(IntPtr display);

        // sends the window what a window manager sends when its close button is pressed
        private void closeWindow(string name) {
            // With --sync xdotool waits until a window with that title exists, then prints its id,
            // parsed here from the first output line.
            ProcessStartInfo search = new ProcessStartInfo("xdotool", "search --sync --name \"" + name + "\"");
            search.UseShellExecute = false;
            search.RedirectStandardOutput = true;
            IntPtr window = new IntPtr(long.Parse(Process.Start(search).StandardOutput.ReadLine()));
            IntPtr display = XOpenDisplay(null);
            // Fills an Xlib client-message event laid out as 24 longs: display in slot 3, window
            // in 4, the WM_PROTOCOLS atom as message type in 5 and WM_DELETE_WINDOW as the first
            // data word in 7.
            long[] clientMessage = new long[24];
            clientMessage[0] = 33;
            clientMessage[3] = display.ToInt64();
            clientMessage[4] = window.ToInt64();
            clientMessage[5] = XInternAtom(display, "WM_PROTOCOLS", false).ToInt64();
            clientMessage[6] = 32;
            clientMessage[7] = XInternAtom(display, "WM_DELETE_WINDOW", false).ToInt64();
            // No event mask, so the event goes straight to the window's owner, the program.
            XSendEvent(display, window, false, IntPtr.Zero, clientMessage);
            XCloseDisplay(display);
        }

        private string userConfig() {
            // First user.config anywhere under the settings folder, or null if the program never
            // saved its settings.
            string[] files = Directory.GetFiles(Path.Combine(work, "data"), "user.config", SearchOption.AllDirectories);
            return files.Length == 0 ? null : files[0];
        }

        private void hideErrorDialog() {
            // a full check that finds no newer version saves user.config
            Assert.Equal(0, run("nostatus"));
            // The group captures the ShowErrorDialog name through its <value> tag, and the text
            // after it becomes False, so later error runs show no dialog.
            File.WriteAllText(userConfig(), Regex.Replace(File.ReadAllText(userConfig()),
                "(\"ShowErrorDialog\".*\\s*<value>)[^<]*", "${1}False"));
        }

        [Fact]
        public void CheckUpToDateSavesTheCheckDate() {
            startServer("1.0.0");

            // With 1.0.0 advertised, a nostatus run ends 0 after one request and writes
            // LastCheckedDate.
            Assert.Equal(0, run("nostatus"));
            Assert.Equal(1, versionFileRequests());
            Assert.Contains("LastCheckedDate", File.ReadAllText(userConfig()));
        }

        [Fact]
        public void UpdateDownloadsAndRunsTheInstaller() {
            startServer("1.1.0");

            // With 1.1.0 advertised, a quiet run exits 2 after the served installer ran and logged
            // to the working folder.
            Assert.Equal(2, run("quiet"));
            Assert.Contains("D7871Setup ran", File.ReadAllText(Path.Combine(work, "D7871Setup.log")));
        }

        [Fact]
        public void CheckOnlyInstallsNothingAndKeepsTheCheckDate() {
            startServer("1.1.0");

            // noinstall exits 1 with 1.1.0 available, runs no installer and saves no settings.
            Assert.Equal(1, run("noinstall"));
            Assert.False(File.Exists(Path.Combine(work, "D7871Setup.log")));
            Assert.Null(userConfig());
        }

        [Fact]
        public void MonthlyCheckAsksNoServerWithin30Days() {
            startServer("1.0.0");
            Assert.Equal(0, run("nostatus"));

            // After a full check saved the date, quikeval and checkdate both exit 0 without
            // another request.
            Assert.Equal(0, run("quikeval"));
            Assert.Equal(0, run("checkdate"));
            Assert.Equal(1, versionFileRequests());
        }

        [Fact]
        public void ErrorReportCanBeTurnedOffForNoStatusRuns() {
            // No server runs, so the check fails and the error dialog opens; space ticks the
            // focused checkbox, since the text box has no tab stop, and Return presses OK.
            Process process = start("nostatus");
            Process xdotool = Process.Start("xdotool",
                "search --sync --name \"Software Update Error\" sleep 1 key space sleep 0.5 key Return");
            Assert.True(process.WaitForExit(60000), "the error dialog was not closed");
            xdotool.WaitForExit();

            Assert.Equal(253, process.ExitCode);
            Assert.Contains("<value>False</value>", File.ReadAllText(userConfig()));
            // Finishing within run's timeout shows no dialog appeared the second time.
            Assert.Equal(253, run("nostatus"));
        }

        [Fact]
        public void DownloadWithAProxySetThrowsTheDownloadsError() {
            startServer("1.0.0");
            hideErrorDialog();
            // The proxy is the update server itself, so the download of missing.exe goes through
            // it and fails.
            program.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + port;
            advertise("D7871, http://127.0.0.1:" + port + "/software/missing.exe, 1.1.0");

            Assert.Equal(253, run("quiet nostatus"));
            // One request from hideErrorDialog and one from this run.
            Assert.Equal(2, versionFileRequests());

            // a server that never answers, and the window closed while the download waits for it
            stopServer();
            // A listener on the freed port that never accepts; Pending turns true once the program
            // connects.
            TcpListener silentServer = new TcpListener(IPAddress.Loopback, port);
            silentServer.Start();
            Process process = start("nostatus");
            while (!silentServer.Pending()) {
                Assert.False(process.HasExited, "the download did not start");
                System.Threading.Thread.Sleep(100);
            }
            // Closing the window mid-download must end the program with 253.
            closeWindow("Software Updates");
            Assert.True(process.WaitForExit(60000), "the download window stayed open");
            silentServer.Stop();
            Assert.Equal(253, process.ExitCode);
        }

        [Fact]
        public void ErrorsEndWithTheirReturnCodes() {
            startServer("1.0.0");
            hideErrorDialog();

            // A location whose exe does not exist gives 254; no key at all gives 255.
            writeKey("/nonexistent/D7871.exe");
            Assert.Equal(254, run("nostatus"));
            Directory.Delete(Path.Combine(work, "registry"), true);
            Assert.Equal(255, run("nostatus"));
            writeKey(exe);

            advertise("D7871, 1.1.0");
            Assert.Equal(252, run("nostatus"));
            advertise("D7871, http://127.0.0.1:" + port + "/software/D7871Setup.exe, 1.1.0");
            // An installer holding only an interpreter line gives 251.
            File.WriteAllText(Path.Combine(work, "served/software/D7871Setup.exe"), "#!/bin/sh\n");
            Assert.Equal(251, run("quiet nostatus"));

            stopServer();
            // With the server gone, the check fails with 253.
            Assert.Equal(253, run("nostatus"));
        }
    }
}
