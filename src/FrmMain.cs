/*
 * Shows a small window that downloads the game client and unpacks it, or downloads a new launcher
 * exe and swaps it in for the running one. In INSTALL mode the user picks a folder and presses the
 * button. In the other two modes the download starts once the form is shown. The Download object
 * reports through OnProgress, which moves the bar and, when the download ends, passes the file to
 * InstallClient or ReplaceLauncher. InstallClient sets DialogResult to OK before closing. Any
 * failure shows a message box and closes without setting it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;

namespace CVLauncher
{
    public class FrmMain : Form
    {
        public enum EMODE
        {
            INSTALL,        //クライアントのインストール
            LAUNCHUPDATE,   //ランチャー自身の更新
            GAMEUPDATE      //クライアントの更新
        }

        /// <summary>
        /// Fixed at construction. It decides which controls are built, which URL is fetched and
        /// what is done with the downloaded file.
        /// </summary>
        EMODE mode;
        /// <summary>
        /// Disposed in the Dispose override below, which ends a running download when the form goes
        /// away.
        /// </summary>
        Download download = new Download();
        Label lblStatus = new Label();
        ProgressBar progressBar = new ProgressBar();
        TextBox txtFolder = new TextBox();
        Button btnBrowse = new Button();
        Button btnInstall = new Button();

        public FrmMain(EMODE mode)
        {
            this.mode = mode;
            Text = CustomString.AppName;
            ClientSize = new System.Drawing.Size(420, 110);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            lblStatus.SetBounds(10, 10, 400, 20);
            progressBar.SetBounds(10, 75, 400, 20);
            Controls.Add(lblStatus);
            Controls.Add(progressBar);

            // Only INSTALL mode builds the folder controls and wires OnInstall, so the other modes
            // never read txtFolder.
            if (mode == EMODE.INSTALL)
            {
                lblStatus.Text = CustomString.Msg_SelectInstallFolder;
                txtFolder.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), CustomString.AppFolder);
                txtFolder.SetBounds(10, 40, 250, 24);
                btnBrowse.SetBounds(265, 38, 40, 26);
                btnBrowse.Text = "...";
                btnBrowse.Click += OnBrowse;
                btnInstall.SetBounds(310, 38, 100, 26);
                btnInstall.Text = "インストール";
                btnInstall.Click += OnInstall;
                Controls.Add(txtFolder);
                Controls.Add(btnBrowse);
                Controls.Add(btnInstall);
                // Enter presses Install, which lets the window be confirmed with a single key
                // press.
                AcceptButton = btnInstall;
            }
            else
            {
                // Waiting for Shown means the window is on screen before progress starts changing
                // its controls.
                Shown += delegate { StartDownload(); };
            }
        }

        void OnBrowse(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = CustomString.Msg_SelectInstallFolder;
                dialog.SelectedPath = txtFolder.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    txtFolder.Text = dialog.SelectedPath;
                }
            }
        }

        void OnInstall(object sender, EventArgs e)
        {
            // The folder goes into Configure before the download starts because InstallClient
            // reads it back from there, not from the text box.
            Configure.Instance.ClientInstallFolder = txtFolder.Text;
            // These controls are never enabled again; every later path ends by closing the form,
            // so the folder can't change and a second download can't start.
            txtFolder.Enabled = false;
            btnBrowse.Enabled = false;
            btnInstall.Enabled = false;
            StartDownload();
        }

        void StartDownload()
        {
            // INSTALL and GAMEUPDATE both fetch the client zip and both go through InstallClient.
            if (mode == EMODE.LAUNCHUPDATE)
            {
                lblStatus.Text = CustomString.Msg_LuncherDownloading;
                download.Start(CustomString.LuncherURL, OnProgress);
            }
            else
            {
                lblStatus.Text = CustomString.Msg_ClientDownliading;
                download.Start(CustomString.ClientURL, OnProgress);
            }
        }

        void OnProgress(Download d, Download.ProgressArg arg)
        {
            // Skips the bar while the total is unknown, which also avoids dividing by zero.
            // Multiplying first keeps whole percents: current 512 of end 2048 gives 51200 / 2048 =
            // 25.
            if (arg.end > 0)
            {
                progressBar.Value = (int)(arg.current * 100 / arg.end);
            }

            // Abort is checked first, so an aborted download is never unpacked.
            if (arg.isAbort)
            {
                Fail(string.Format(CustomString.Msg_ConnectFaild, 3));
            }
            else if (arg.isComp)
            {
                if (mode == EMODE.LAUNCHUPDATE)
                {
                    ReplaceLauncher(d.downloadFile);
                }
                else
                {
                    InstallClient(d.downloadFile);
                }
            }
        }

        void InstallClient(string zipFile)
        {
            lblStatus.Text = CustomString.Msg_Installing;
            // Unpacking runs inside this call, so without Refresh the new label might not paint
            // until it ends.
            Refresh();
            string folder = Configure.Instance.ClientInstallFolder;
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(zipFile))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        // Keeps each entry's subfolders: the entry data/new.txt becomes
                        // folder/data/new.txt.
                        string path = Path.Combine(folder, entry.FullName);
                        // Runs for every entry, so folder-only entries still get their folder.
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        // A folder-only entry has an empty Name; only its folder is made.
                        if (entry.Name.Length != 0)
                        {
                            // Overwrite is on so that an update replaces the files already
                            // installed.
                            entry.ExtractToFile(path, true);
                        }
                    }
                }
            }
            catch (InvalidDataException)
            {
                // A download that isn't a valid zip ends here; other exceptions are not caught.
                Fail(CustomString.Msg_DownloadFileBroken);
                return;
            }
            finally
            {
                // Deletes the downloaded zip on success and on failure, including the early return
                // above.
                File.Delete(zipFile);
            }

            // The version is fetched only after unpacking succeeds, then written beside the client
            // as the installed version.
            VersionInfo version = Download.VersionCheck(CustomString.ClientVerURL);
            if (version == null)
            {
                Fail(string.Format(CustomString.Msg_ConnectFaild, 3));
                return;
            }

            //WriteJsonは失敗した時にtrueを返す
            if (version.WriteJson(Path.Combine(folder, CustomString.ClientVerLocal)))
            {
                Fail(CustomString.Msg_DownloadFileBroken);
                return;
            }

            // OK is the only sign to the caller that installation succeeded.
            DialogResult = DialogResult.OK;
            Close();
        }

        void ReplaceLauncher(string newFile)
        {
            //実行中のexeは上書きできないが、名前は変えられる
            string exe = Application.ExecutablePath;
            // Any earlier .old copy is deleted first, because File.Move fails when the target
            // exists.
            string old = exe + ".old";
            File.Delete(old);
            // The running exe can be renamed but not replaced, so it moves aside before the new
            // file takes its name.
            File.Move(exe, old);
            File.Move(newFile, exe);

            // Starts the new exe with the same arguments, so a scheme token survives the update.
            Configure.Runasadmin(Configure.GetProcessArg());
            Close();
        }

        void Fail(string message)
        {
            MessageBox.Show(message, CustomString.AppName);
            Close();
        }

        /// <summary>
        /// Disposing download here ends a download still running when the window closes.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                download.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
