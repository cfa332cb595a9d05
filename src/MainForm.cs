/*
 * Shows a small, always-on-top window that uploads one video to YouTube and reports its progress.
 * The constructor reads the video path, title, description and visibility from a Unicode text
 * file, deletes that file, fills the labels and starts a worker thread on Upload. Upload
 * authorizes with OAuth, builds the video metadata and streams the file through an insert request.
 * The request's progress and response callbacks arrive off the UI thread, so they are forwarded
 * with BeginInvoke to OnUpdateProgress and OnFinished, which are the only methods that touch the
 * controls. The worker writes mlFileSz before the upload starts, and the progress handler reads it
 * to compute the percentage.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.IO;

using Google.Apis.Auth.OAuth2;
using Google.Apis.YouTube.v3;
using Google.Apis.YouTube.v3.Data;
using System.Threading;
using Google.Apis.Services;
using System.Reflection;
using Google.Apis.Util.Store;
using Google.Apis.Upload;
using symevia.Properties;
using System.Diagnostics;

namespace symevia
{
    public class MainForm : Form
    {
        /// <summary>
        /// Visibility taken from the fourth line of the input file; Upload maps each value to the
        /// privacy status string sent with the video.
        /// </summary>
        enum UpPerm
        {
            up_public,
            up_private,
            up_unlisted
        };

        /// <summary>
        /// Signatures used to pass progress and final results from the upload thread to the UI
        /// thread through BeginInvoke.
        /// </summary>
        private delegate void                   UpdateProgDelegate(IUploadProgress progress);
        private delegate void                   FinishDelegate(string sResult, bool bError);

        private UpPerm                          mePermission;
        /// <summary>
        /// Length in bytes of the video file and the divisor for the percentage; it stays zero
        /// until Upload opens the file.
        /// </summary>
        private long                            mlFileSz;
        /// <summary>
        /// Worker running Upload; the close button aborts and joins it before the form closes.
        /// </summary>
        private Thread                          mThread;
        private IContainer components;
        
        private System.Windows.Forms.Label 
            LB_PERCENTAGE;

        private System.Windows.Forms.ProgressBar 
            PB_UPLOADING;

        private System.Windows.Forms.Button 
            BT_CLOSE;

        private System.Windows.Forms.Label 
            LB_FILE_NAME;
        private System.Windows.Forms.Label 
            LB_STATUS;
        private System.Windows.Forms.LinkLabel 
            IDC_LL_TERM;

        /// <summary>
        /// Filled from the first three lines of the input file. If reading fails, the path stays
        /// empty, and Upload then reports FileNameEmpty.
        /// </summary>
        private string msFileName = "";
        private string msTitle = "";
        private string msDesc = "";

        public MainForm(string sFileName)
        {
            
            InitializeComponent();
            

            try
            {
                // The input file holds UTF-16 text with one value per line: path, title,
                // description, visibility. A missing line reads as null; path and visibility fall
                // back to empty, while title and description may stay null.
                StreamReader f = new System.IO.StreamReader(sFileName, System.Text.Encoding.Unicode);
                msFileName = f.ReadLine() ?? "";
                msTitle = f.ReadLine();
                msDesc = f.ReadLine();

                string perm = f.ReadLine() ?? "";
                // Any visibility text other than exactly "private" or "unlisted", or none, becomes
                // public.
                if (perm.Equals("private"))
                {
                    mePermission = UpPerm.up_private;
                }
                else if (perm.Equals("unlisted"))
                {
                    mePermission = UpPerm.up_unlisted;
                }
                else
                {
                    mePermission = UpPerm.up_public;
                }


                // Closing first releases the reader's handle so the delete below can succeed.
                f.Close();

                System.IO.File.Delete(sFileName);
            }
            catch (SystemException ex)
            {
                // A read or delete failure only shows the message; the form still opens and starts
                // the upload with whatever was read.
                MessageBox.Show( ex.ToString() );
            }

            // Shows only the part after the last backslash: "C:\videos\clip.mp4" gives 10 and
            // "clip.mp4". With no backslash, -1 + 1 is 0 and the whole path is shown.
            int p = msFileName.LastIndexOf( '\\' ) + 1;
            LB_FILE_NAME.Text = msFileName.Substring(p);
            LB_PERCENTAGE.Text = "0%";
            LB_STATUS.Text = "Preparing";

            this.Update();

            // The upload posts to the form through BeginInvoke, which needs the window handle.
            CreateHandle();

            // The worker starts before the form is shown, so progress can be posted before the
            // window appears.
            mThread = new Thread( Upload );
            mThread.Start();
        }

        /// <summary>
        /// Diagnostic output goes only to the console, using composite formatting.
        /// </summary>
        private void WriteLine( string sFormat, params Object[] args )
        {
            Console.WriteLine( sFormat, args );
        }

        /// <summary>
        /// Join blocks the UI thread until the worker has ended. The button is disabled from
        /// Starting until Completed or Failed.
        /// </summary>
        private void BT_CLOSE_Click(object sender, EventArgs e)
        {
            if (mThread != null)
            {
                mThread.Abort();
                mThread.Join();
            }
            Close();
        }

        /// <summary>
        /// Runs on the UI thread. Every status except Completed ends with its name in the status
        /// label.
        /// </summary>
        private void OnUpdateProgress(IUploadProgress progress)
        {
            WriteLine("onProgressChanged({0}).", progress.Status.ToString());

            switch (progress.Status)
            {
                case UploadStatus.Uploading:
                    WriteLine("{0} bytes sent.", progress.BytesSent);

                    // mlFileSz is set from the stream before Insert, so it is known here. Sending
                    // 2,500,000 of 10,000,000 bytes gives 25.
                    int pct = (int)(100.0f * ((float)progress.BytesSent / mlFileSz));
                    PB_UPLOADING.Value = pct;
                    LB_PERCENTAGE.Text = pct.ToString() + "%";
                    break;

                case UploadStatus.Failed:
                    // The exception text goes only to the console; the label shows just "Failed".
                    WriteLine(   "[Failed]" + progress.Exception.Message);
                    BT_CLOSE.Enabled = true;
                    break;

                case UploadStatus.Starting:
                    BT_CLOSE.Enabled = false;
                    break;

                case UploadStatus.Completed:
                    // Reported after ResponseReceived, so the status keeps the completion message
                    // that OnFinished showed.
                    BT_CLOSE.Enabled = true;
                    return;
            }
            LB_STATUS.Text = progress.Status.ToString();
            this.Update();
        }

        /// <summary>
        /// Runs on the UI thread; it is reached from onResponseReceived on success and from
        /// Upload's catch on error.
        /// </summary>
        private void OnFinished(string sResult, bool bError)
        {
            // The status shows the result. Only success fills the bar. An error leaves the bar and
            // percentage where the last progress left them.
            LB_STATUS.Text = sResult;
            if (!bError)
            {
                LB_PERCENTAGE.Text = "100%";
                PB_UPLOADING.Value = 100;
            }
            this.Update();
        }

        /// <summary>
        /// Runs on the worker thread. step names the stage last entered, so an error shown in the
        /// status starts with it, for example "[FileStream]", then the exception message on a new
        /// line.
        /// </summary>
        private void Upload()
        {
            string step = "(null)";
            try
            {
                step = "AutorizeAsync";
                WriteLine(step);
                UserCredential credential;
                {

                    ClientSecrets secrets = new ClientSecrets()
                    {
                        ClientId = "YOUR_CLIENT_ID.apps.googleusercontent.com",
                        ClientSecret = "YOUR_CLIENT_SECRET"
                    };

                    // Result blocks the worker until authorization completes; "user" is the key
                    // under which the token is stored.
                    credential = GoogleWebAuthorizationBroker.AuthorizeAsync(secrets, new[] { YouTubeService.Scope.YoutubeUpload }, 
                        "user", CancellationToken.None).Result;
                }

                step = "IsExpired";
                WriteLine(step);
                // An expired token is refreshed here. A failed refresh is turned into an
                // exception, so the catch reports the step RefreshToken.
                if (credential.Token.IsExpired(credential.Flow.Clock))
                {
                    step = "RefreshToken";
                    if (credential.RefreshTokenAsync(CancellationToken.None).Result)
                    {
                        WriteLine(step);
                    }
                    else
                    {
                        throw new Exception("RefreshToken failure");
                    }
                }

                step = "YouTubeService";
                WriteLine(step);
                // The application name sent with requests is the running assembly's name.
                var youtubeService = new YouTubeService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = credential,
                    ApplicationName = Assembly.GetExecutingAssembly().GetName().Name
                });

                step = "Video";
                WriteLine(step);
                var video = new Video();

                step = "VideoSnippet";
                WriteLine(step);
                video.Snippet = new VideoSnippet();
                video.Snippet.Title = msTitle;
                video.Snippet.Description = msDesc;

                step = "VideoStatus";
                WriteLine(step);
                video.Status = new VideoStatus();
                // Any value other than private or unlisted maps to public, which matches the
                // constructor's default.
                switch (mePermission)
                {
                    case UpPerm.up_private:
                        video.Status.PrivacyStatus = "private";
                        break;

                    case UpPerm.up_unlisted:
                        video.Status.PrivacyStatus = "unlisted";
                        break;

                    default:
                        video.Status.PrivacyStatus = "public";
                        break;
                }

                // An empty path, as left by a failed read, is an error.
                if (msFileName.Length != 0)
                {
                    step = "FileStream";
                    WriteLine(step);

                    // The stream stays open until Upload returns, because the request reads from
                    // it while sending.
                    using (var fileStream = new FileStream(msFileName, FileMode.Open, FileAccess.Read))
                    {
                        mlFileSz = fileStream.Length;

                        step = "Insert";
                        WriteLine(step);
                        var videosInsertRequest = youtubeService.Videos.Insert(video, "snippet,status", fileStream, "video/*");

                        // The handlers are attached before Upload starts so that no event is
                        // missed; they run on the uploading thread, not the UI thread.
                        videosInsertRequest.ProgressChanged += new Action<IUploadProgress>(onProgressChanged);
                        videosInsertRequest.ResponseReceived += new Action<Video>(onResponseReceived);
                        step = "Upload";
                        WriteLine(step);
                        WriteLine("start upload");

                        // Blocks the worker until the request ends, and the two handlers fire
                        // during it.
                        videosInsertRequest.Upload();
                        WriteLine("end upload");
                    }

                }
                else
                {
                    throw new Exception("FileNameEmpty");
                }

            }
            catch (Exception e)
            {
                WriteLine(e.ToString());
                // Posts the error to the UI thread; bError true leaves the bar and percentage
                // unchanged.
                this.BeginInvoke(new FinishDelegate(OnFinished), new object[] { "[" + step + "]" + "\r\n" + e.Message, true });
            }
        }

        private void onProgressChanged( IUploadProgress progress )
        {
            // BeginInvoke queues the call without waiting, so the upload thread is not held by UI
            // work.
            this.BeginInvoke( new UpdateProgDelegate(OnUpdateProgress), new object[]{progress} );
        }

        private void onResponseReceived( Video aVideo )
        {
            WriteLine("Video id '{0}' was successfully uploaded.", aVideo.Id);
            // Only reached when the server returns the uploaded video; Resources.IDS_COMPLETE
            // becomes the status text.
            this.BeginInvoke(new FinishDelegate(OnFinished), new object[] { Resources.IDS_COMPLETE, false });
        }

        private void IDC_LL_TERM_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Opens the terms page with the shell's default handler.
            Process.Start("http://www.youtube.com/t/terms");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Text and layout come from the form's resources. BT_CLOSE is also the CancelButton, so
        /// Escape clicks it, and with the control box hidden this button is the only way to close
        /// the form.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.LB_PERCENTAGE = new System.Windows.Forms.Label();
            this.PB_UPLOADING = new System.Windows.Forms.ProgressBar();
            this.BT_CLOSE = new System.Windows.Forms.Button();
            this.LB_FILE_NAME = new System.Windows.Forms.Label();
            this.LB_STATUS = new System.Windows.Forms.Label();
            this.IDC_LL_TERM = new System.Windows.Forms.LinkLabel();
            this.SuspendLayout();
            // 
            // LB_PERCENTAGE
            // 
            resources.ApplyResources(this.LB_PERCENTAGE, "LB_PERCENTAGE");
            this.LB_PERCENTAGE.Name = "LB_PERCENTAGE";
            // 
            // PB_UPLOADING
            // 
            resources.ApplyResources(this.PB_UPLOADING, "PB_UPLOADING");
            this.PB_UPLOADING.Name = "PB_UPLOADING";
            // 
            // BT_CLOSE
            // 
            this.BT_CLOSE.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            resources.ApplyResources(this.BT_CLOSE, "BT_CLOSE");
            this.BT_CLOSE.Name = "BT_CLOSE";
            this.BT_CLOSE.UseVisualStyleBackColor = true;
            this.BT_CLOSE.Click += new System.EventHandler(this.BT_CLOSE_Click);
            // 
            // LB_FILE_NAME
            // 
            resources.ApplyResources(this.LB_FILE_NAME, "LB_FILE_NAME");
            this.LB_FILE_NAME.Name = "LB_FILE_NAME";
            // 
            // LB_STATUS
            // 
            resources.ApplyResources(this.LB_STATUS, "LB_STATUS");
            this.LB_STATUS.Cursor = System.Windows.Forms.Cursors.Default;
            this.LB_STATUS.Name = "LB_STATUS";
            // 
            // IDC_LL_TERM
            // 
            resources.ApplyResources(this.IDC_LL_TERM, "IDC_LL_TERM");
            this.IDC_LL_TERM.Name = "IDC_LL_TERM";
            this.IDC_LL_TERM.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.IDC_LL_TERM_LinkClicked);
            // 
            // MainForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.BT_CLOSE;
            this.ControlBox = false;
            this.Controls.Add(this.LB_STATUS);
            this.Controls.Add(this.LB_FILE_NAME);
            this.Controls.Add(this.BT_CLOSE);
            this.Controls.Add(this.LB_PERCENTAGE);
            this.Controls.Add(this.PB_UPLOADING);
            this.Controls.Add(this.IDC_LL_TERM);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
