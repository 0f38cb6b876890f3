/*
 * Shows a modal download dialog that saves one URL to a local file and rethrows any download error
 * to the caller. DownloadFile builds the form and waits on ShowDialog. On Load the form sets up a
 * WebClient, asks wininet whether the connection goes through a proxy, and resolves that proxy on
 * a background thread. A 50 ms timer polls the flag that thread sets, then starts the async
 * download. The progress handler fills the bar, and the completion handler stores the result error
 * and disposes the form, which ends the dialog.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Net.Cache;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace DC2886AUpdater {
    public class Downloader : Form {

        [Flags]
        private enum InternetConnectionState : int {
            INTERNET_CONNECTION_PROXY = 0x4,
        }

        private bool hasProxy;
        private IWebProxy proxy;
        private bool proxyStuffInited;
        private string filename;
        private System.Windows.Forms.Timer timer;
        private Uri uri;
        private WebClient webClient;
        private Exception error;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label messageLabel;
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.Label statusLabel;

        [DllImport("wininet.dll", CharSet = CharSet.Auto)]
        private static extern bool InternetGetConnectedState(
            ref InternetConnectionState flags, 
            int reserved
        );

        public static void DownloadFile(
            string url, 
            string filename, 
            string message = "Downloading file.",
            string caption = "Download"
        ) {
            Downloader downloader = new Downloader(url, filename, message, caption);
            downloader.ShowDialog();
            // Once the dialog has returned, this stops the polling timer and cancels any download
            // still running, for example when the user closed the window early.
            downloader.timer.Enabled = false;
            downloader.webClient.CancelAsync();
            if (downloader.error != null) {
                throw downloader.error;
            }
        }

        private Downloader(string url, string filename, string message, string caption) {
            InitializeComponent();
            this.Text = caption;
            messageLabel.Text = message;
            uri = new Uri(url);
            this.filename = filename;
            // This is the preset result, so a dialog closed before the completion handler runs
            // makes DownloadFile throw a cancellation. On completion it is replaced by e.Error,
            // which is null on success.
            error = new WebException("The download was cancelled.", WebExceptionStatus.RequestCanceled);
        }

        public bool connectingThroughProxy() {
            InternetConnectionState state = 0;
            InternetGetConnectedState(ref state, 0);
            // This tests only the proxy bit (0x4) of the flags the API reports.
            return (state & InternetConnectionState.INTERNET_CONNECTION_PROXY) != 0;
        }

        private void Form1_Load(object sender, EventArgs ea) {
            // A maximum of 1000 lets the progress handler scale percentages by ten, so 37% sets
            // the value to 370.
            progressBar.Maximum = 1000;

            Application.DoEvents();

            webClient = new WebClient();
            webClient.CachePolicy = new RequestCachePolicy(
                RequestCacheLevel.NoCacheNoStore);
            webClient.DownloadProgressChanged += 
                new DownloadProgressChangedEventHandler(webClient_DownloadProgressChanged);
            webClient.DownloadFileCompleted += 
                new AsyncCompletedEventHandler(webClient_DownloadFileCompleted);

            proxy = webClient.Proxy;
            hasProxy = connectingThroughProxy();

            // With no proxy reported, a null Proxy makes the client connect directly without any
            // proxy lookup.
            if (!hasProxy) {
                webClient.Proxy = null;
            }

            // The proxy lookup runs off the UI thread. proxyStuffInited is its only signal back,
            // and the timer polls it.
            Thread t = new Thread(initProxyStuff);
            t.Start();

            timer = new System.Windows.Forms.Timer();
            timer.Interval = 50;
            timer.Tick += new EventHandler(timer_Tick);
            timer.Enabled = true;
        }

        private void initProxyStuff() {
            if (hasProxy) {
                // The return value is unused; the call resolves the proxy for uri before the
                // download starts.
                proxy.GetProxy(uri);
            }
            proxyStuffInited = true;
        }

        private void timer_Tick(object sender, EventArgs e) {
            if (proxyStuffInited) {
                // The timer disables itself first so the download is started only once.
                timer.Enabled = false;
                statusLabel.Text = "Downloading...";
                webClient.DownloadFileAsync(uri, filename);
            }
        }

        private void webClient_DownloadFileCompleted(
            object sender, AsyncCompletedEventArgs e
        ) {
            error = e.Error;
            // This sets 999 of 1000, close to full, just before the form is disposed.
            progressBar.Value = progressBar.Maximum - 1;
            Application.DoEvents();
            Dispose();
        }

        private void webClient_DownloadProgressChanged(
            object sender, DownloadProgressChangedEventArgs e
        ) {
            // This leaves the designer's marquee style once real percentages arrive.
            progressBar.Style = ProgressBarStyle.Continuous;
            progressBar.Value = e.ProgressPercentage * 10;
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            messageLabel = new System.Windows.Forms.Label();
            progressBar = new System.Windows.Forms.ProgressBar();
            statusLabel = new System.Windows.Forms.Label();
            SuspendLayout();
            // 
            // messageLabel
            // 
            messageLabel.Location = new System.Drawing.Point(13, 13);
            messageLabel.Name = "messageLabel";
            messageLabel.Size = new System.Drawing.Size(416, 87);
            messageLabel.TabIndex = 0;
            messageLabel.Text = "label1";
            messageLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // progressBar
            // 
            progressBar.Location = new System.Drawing.Point(16, 119);
            progressBar.MarqueeAnimationSpeed = 20;
            progressBar.Name = "progressBar";
            progressBar.Size = new System.Drawing.Size(413, 23);
            progressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            progressBar.TabIndex = 1;
            // 
            // statusLabel
            // 
            statusLabel.AutoSize = true;
            statusLabel.Location = new System.Drawing.Point(16, 100);
            statusLabel.Name = "statusLabel";
            statusLabel.Size = new System.Drawing.Size(129, 13);
            statusLabel.TabIndex = 2;
            statusLabel.Text = "Detecting proxy settings...";
            // 
            // Form1
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(441, 157);
            Controls.Add(statusLabel);
            Controls.Add(progressBar);
            Controls.Add(messageLabel);
            Name = "Form1";
            Text = "Download";
            Load += new System.EventHandler(Form1_Load);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
