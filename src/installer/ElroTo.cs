/*
 * Checks a release feed for a newer build, offers to download and silently install it, then
 * launches the installed game executable. Main reads the local version, calls FetchRelease for a
 * validated Release, runs a modal DownloadWindow into a temp file, and runs that file only if
 * Verify confirms its size and SHA-256. Any exception during the update steps is swallowed, so the
 * game is still launched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace LanriDor {
    internal static class ElroTo {
        const string FeedUrl = "https://releases.launcher.example/desktop-releases/stable.json";
        /// <summary>
        /// The download URL from the feed must use this host, compared case-insensitively.
        /// </summary>
        const string FeedHost = "releases.launcher.example";

        [STAThread]
        static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            string executable = Path.Combine(directory, "Game", "Garrito Universe.exe");
            if (!File.Exists(executable)) {
                MessageBox.Show("Файлы Garrito Universe не найдены. Установите приложение заново.", "Garrito Universe", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            try {
                // OR-ing adds TLS 1.2 to the enabled protocols without turning off the others
                // already set.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // A missing or unparsable file yields 0.0, so any valid feed version counts as
                // newer.
                Version current = ReadVersion(Path.Combine(directory, "current-version.txt"));
                Release release = FetchRelease();
                // A null release means the feed failed a check; Version compares numerically, so
                // 1.10 is greater than 1.9.
                if (release != null && release.Version > current) {
                    DialogResult answer = MessageBox.Show("Доступна версия " + release.Version + ". Обновить Garrito Universe сейчас?\n\nЕсли отложить обновление, откроется установленная версия.", "Обновление Garrito Universe", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                    if (answer == DialogResult.Yes) {
                        string setup = Path.Combine(Path.GetTempPath(), "Garrito-Universe-Setup-" + release.Version + ".exe");
                        // Application.Run blocks until the window closes; on cancel or error the
                        // window deletes the file, so File.Exists fails below.
                        using (DownloadWindow modal = new DownloadWindow(release.Url, setup)) Application.Run(modal);
                        // Size and hash are checked again before anything is executed.
                        if (File.Exists(setup) && Verify(setup, release.Sha256, release.Bytes)) {
                            // Main waits for the installer to exit before launching the game, so
                            // the game starts from the updated files.
                            Process setupProcess = Process.Start(new ProcessStartInfo(setup, "/S /UPDATE") { UseShellExecute = true });
                            if (setupProcess != null) {
                                setupProcess.WaitForExit();
                                if (setupProcess.ExitCode != 0) {
                                    MessageBox.Show("Обновление не установилось. Откроется прежняя версия.", "Garrito Universe", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                }
                            }
                        } else {
                            // The partial or unverified file is removed; a failed delete is
                            // ignored.
                            try { File.Delete(setup); } catch {}
                            MessageBox.Show("Загрузка не завершилась или проверка файла не прошла. Откроется прежняя версия.", "Garrito Universe", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                }
            } catch (Exception) {
                // Updating is best-effort; never prevent a user from playing because a check timed out.
            }
            try {
                // This runs whatever the update outcome, with the game's folder as working
                // directory.
                Process.Start(new ProcessStartInfo(executable) { WorkingDirectory = Path.GetDirectoryName(executable), UseShellExecute = true });
            } catch (Exception ex) {
                MessageBox.Show("Не удалось открыть игру: " + ex.Message, "Garrito Universe", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        static Version ReadVersion(string path) {
            Version parsed;
            // For example, a file containing "1.2.3" plus a trailing newline is trimmed and parsed
            // to 1.2.3.
            return File.Exists(path) && Version.TryParse(File.ReadAllText(path).Trim(), out parsed) ? parsed : new Version(0, 0);
        }

        sealed class Release { public Version Version; public string Url; public string Sha256; public long Bytes; }

        /// <summary>
        /// Returns null when any check fails; network errors, missing keys and bad casts throw
        /// instead and reach the catch in Main.
        /// </summary>
        static Release FetchRelease() {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(FeedUrl);
            request.Timeout = 4000;
            request.ReadWriteTimeout = 4000;
            // Redirects are not followed, so a 3xx response fails the OK status check below.
            request.AllowAutoRedirect = false;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8)) {
                    // ContentLength is -1 when the server sends no length, which passes here; the
                    // length check after ReadToEnd covers that case.
                    if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 16384) return null;
                    string json = reader.ReadToEnd();
                    if (json.Length > 16384) return null;
                    Dictionary<string, object> manifest = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json);
                    Dictionary<string, object> windows = (Dictionary<string, object>)manifest["windows"];
                    Uri url = new Uri((string)windows["url"]);
                    Version version;
                    // The version is parsed only when the URL checks pass, because of
                    // short-circuit evaluation.
                    if (url.Scheme != Uri.UriSchemeHttps || !string.Equals(url.Host, FeedHost, StringComparison.OrdinalIgnoreCase) || !Version.TryParse((string)windows["version"], out version)) return null;
                    string sha = (string)windows["sha256"];
                    if (sha.Length != 64) return null;
                    // 64 hex characters are the 32 bytes of a SHA-256 digest.
                    foreach (char c in sha) if (!Uri.IsHexDigit(c)) return null;
                    long bytes = Convert.ToInt64(windows["bytes"]);
                    // Accepts sizes from 1,000,000 to 3,000,000,000 bytes.
                    if (bytes < 1000000 || bytes > 3000000000L) return null;
                    return new Release { Version = version, Url = url.ToString(), Sha256 = sha, Bytes = bytes };
                }
            }
        }

        /// <summary>
        /// Compares the length first so that a file of the wrong size is rejected without being
        /// hashed.
        /// </summary>
        static bool Verify(string path, string expectedSha, long expectedBytes) {
            FileInfo info = new FileInfo(path);
            if (!info.Exists || info.Length != expectedBytes) return false;
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create()) return string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), expectedSha, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A modal progress window that downloads url to file and deletes the file unless the
        /// download finished without error or cancellation.
        /// </summary>
        sealed class DownloadWindow : Form {
            readonly ProgressBar bar;
            readonly Label label;
            /// <summary>
            /// Set only by the completion handler.
            /// </summary>
            bool completed;
            readonly WebClient client = new WebClient();

            public DownloadWindow(string url, string file) {
                Text = "Обновление Garrito Universe"; Width = 430; Height = 150; StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
                label = new Label { Text = "Скачиваем новую версию…", Left = 20, Top = 20, Width = 380 };
                bar = new ProgressBar { Left = 20, Top = 53, Width = 375, Height = 24 };
                Button cancel = new Button { Text = "Отмена", Left = 300, Top = 84, Width = 95 };
                cancel.Click += delegate { client.CancelAsync(); Close(); };
                Controls.Add(label); Controls.Add(bar); Controls.Add(cancel);
                // The download starts once the window is shown, after any earlier file at that
                // path is deleted.
                Shown += delegate {
                    try { File.Delete(file); } catch {}
                    // The percentage is clamped to the progress bar's range of 0 to 100.
                    client.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs e) { bar.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage)); label.Text = "Скачиваем новую версию… " + e.ProgressPercentage + "%"; };
                    client.DownloadFileCompleted += delegate(object s, AsyncCompletedEventArgs e) { completed = !e.Cancelled && e.Error == null; if (!completed) try { File.Delete(file); } catch {} Close(); };
                    client.DownloadFileAsync(new Uri(url), file);
                };
            }
            protected override void OnFormClosing(FormClosingEventArgs e) {
                // Closing the window while a download is running cancels it, so the completion
                // handler still fires and deletes the partial file.
                if (!completed && client.IsBusy) client.CancelAsync();
                base.OnFormClosing(e);
            }
        }
    }
}
