using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace symevia.Tests
{
    public class MainFormTests
    {
        // Every test runs behind the stand-ins: "user" signed in through a temporary APPDATA, and
        // the YouTube replacement pointed at the upload stand-in, which keeps what it receives.
        static readonly string Received = NewFolder();

        static MainFormTests()
        {
            // Both variables are process-wide and are set before any test builds a MainForm;
            // APPDATA is set first because Start stores the sign-in token for "user" while it
            // runs.
            Environment.SetEnvironmentVariable("APPDATA", NewFolder());
            // Port 0 makes Start pick a free loopback port, and the address it returns becomes the
            // base URI that the YouTube service reads.
            Environment.SetEnvironmentVariable("YOUTUBE_BASE_URI", UploadStandIn.Program.Start(Received, 0));
        }

        static string NewFolder()
        {
            // Each call creates a new, empty folder under a random name and returns its full path.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        static string JobFile(string video, string permission)
        {
            string job = Path.Combine(NewFolder(), "job.txt");
            // The job is four CRLF-ended lines in UTF-16: video path, title, description,
            // permission. It sits alone in its folder, so a test can check that the file was
            // deleted.
            File.WriteAllText(job, video + "\r\nMy title\r\nMy description\r\n" + permission + "\r\n", Encoding.Unicode);
            return job;
        }

        // Shown as Application.Run shows it.
        static MainForm Open(string job)
        {
            var form = new MainForm(job);
            form.Show();
            return form;
        }

        static Thread UploadThread(MainForm form)
        {
            // Reads the private field mThread by reflection, so renaming that field makes GetField
            // return null and these calls throw.
            return (Thread)typeof(MainForm).GetField("mThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        // Pumps messages until the upload thread has ended and what it posted is shown.
        static void WaitForUpload(MainForm form)
        {
            var clock = Stopwatch.StartNew();
            // Reaching two minutes ends the wait without failing; the assertions after it report
            // the failure.
            while (UploadThread(form).IsAlive && clock.Elapsed < TimeSpan.FromMinutes(2))
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            // One last pass delivers what the thread posted just before it ended.
            Application.DoEvents();
        }

        [Fact]
        public void StartWithWrongKeyEndsWithoutDialogAndKeepsJobFile()
        {
            string job = JobFile("a.mp4", "public");
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "symevia.exe");
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" \"" + job + "\" 0123456789abcdef")
            {
                UseShellExecute = false,
                RedirectStandardError = true
            };
            using (Process program = Process.Start(start))
            {
                // Standard error is read to the end before waiting, so a full pipe cannot block
                // the child process.
                program.StandardError.ReadToEnd();
                Assert.True(program.WaitForExit(60000));
            }
            // The job file still existing shows the program exited before reading and deleting it.
            Assert.True(File.Exists(job));
        }

        [Fact]
        public void JobFileIsShownAndConsumed()
        {
            string job = JobFile(@"v\a.mp4", "private");
            MainForm form = Open(job);
            Assert.Equal("a.mp4", form.Controls["LB_FILE_NAME"].Text);
            Assert.Equal("0%", form.Controls["LB_PERCENTAGE"].Text);
            Assert.Equal("Preparing", form.Controls["LB_STATUS"].Text);
            // The job file is already gone once the form is built and shown, before any waiting on
            // the upload.
            Assert.False(File.Exists(job));
            WaitForUpload(form);
            form.Dispose();
        }

        [Fact]
        public void CloseEndsUploadThreadAndClosesDialog()
        {
            MainForm form = Open(JobFile(@"v\a.mp4", "public"));
            ((Button)form.Controls["BT_CLOSE"]).PerformClick();
            // The thread is already dead straight after the click, so closing ends it before
            // returning.
            Assert.False(UploadThread(form).IsAlive);
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void UploadSendsVideoAndMetadataAndFillsBar()
        {
            string video = Path.Combine(NewFolder(), "clip.mp4");
            var bytes = new byte[21 * 1024 * 1024];
            new Random(7).NextBytes(bytes);
            File.WriteAllBytes(video, bytes);

            // Held open elsewhere for reading, as a player would hold it; the upload only reads.
            MainForm form;
            // The file is shared only for reading, so the upload fails here if it opens the file
            // asking for write access.
            using (new FileStream(video, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                form = Open(JobFile(video, "unlisted"));
                WaitForUpload(form);
            }

            string metadata = Directory.GetFiles(Received, "*.json").Single();
            Assert.True(bytes.SequenceEqual(File.ReadAllBytes(Path.ChangeExtension(metadata, null))));
            JObject sent = JObject.Parse(File.ReadAllText(metadata));
            Assert.Equal("My title", (string)sent["snippet"]["title"]);
            Assert.Equal("My description", (string)sent["snippet"]["description"]);
            Assert.Equal("unlisted", (string)sent["status"]["privacyStatus"]);
            Assert.Equal("100%", form.Controls["LB_PERCENTAGE"].Text);
            Assert.Equal(100, ((ProgressBar)form.Controls["PB_UPLOADING"]).Value);
            Assert.Equal("Upload complete", form.Controls["LB_STATUS"].Text);
            form.Dispose();
        }

        [Fact]
        public void EmptyVideoPathShowsStepAndErrorAndEnablesClose()
        {
            MainForm form = Open(JobFile("", "public"));
            WaitForUpload(form);
            // On failure, the status label shows the step in brackets on one line and the error on
            // the next.
            Assert.Equal("[VideoStatus]\r\nFileNameEmpty", form.Controls["LB_STATUS"].Text);
            Assert.Equal("0%", form.Controls["LB_PERCENTAGE"].Text);
            Assert.True(form.Controls["BT_CLOSE"].Enabled);
            form.Dispose();
        }
    }
}
