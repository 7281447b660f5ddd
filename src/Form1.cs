/*
 * Updates a sibling program that sits next to this updater. On load, Form1 finds the first other
 * .exe in the startup folder and reads a project name from its trademark version field. It then
 * downloads that project's main-branch zip from GitHub codeload, optionally through a proxy, into
 * an "updated" folder. When the download finishes, the zip is extracted and a button is shown.
 * Clicking the button kills the running program, copies the extracted files over the startup
 * folder, and restarts the program.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace AutoUpdate
{
    public class Form1 : Form
    {
        private WebClient webClient;
        private ProgressBar progressBar1;
        private Label label1;
        private Button button1;
        /// <summary>
        /// The zip is saved inside path_extract, so extracting and later deleting path_extract also
        /// cleans up the zip.
        /// </summary>
        private string path_zip = "";
        private string path_extract = "";
        private string path_github_downloaded = "";
        /// <summary>
        /// Set in Form1_Load and used later to find, kill and restart the target process by name.
        /// </summary>
        private string EXENAME = "";
        private System.ComponentModel.IContainer components = null;
        public Form1()
        {
            InitializeComponent();
        }
        private void Form1_Load(object sender, EventArgs e)
        {
            BackColor = System.Drawing.Color.White;
            button1.Hide();
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            string[] fileNames = Directory.GetFiles(Application.StartupPath);
            string filePath = "";
            for (int i = 0; i < fileNames.Length; i++)
            {
                // Only the first match in directory order is used, so with several candidate
                // executables the choice depends on GetFiles ordering.
                if (fileNames[i].EndsWith(".exe") && !fileNames[i].EndsWith("AutoUpdate.exe"))
                {
                    filePath = fileNames[i];
                    break;
                }
            }

            if (filePath == "")
            {
                MessageBox.Show("Không tìm thấy file .exe nào cần update");
                Application.Exit();
                return;
            }
            EXENAME = Path.GetFileNameWithoutExtension(filePath);

            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(filePath);
            // A trailing slash is appended so the lazy group can end. For example, a value of
            // "account/Tool" becomes "account/Tool/", and group 1 is "Tool".
            string legalTradeMarks = versionInfo.LegalTrademarks + "/";
            string projectUpdate = Regex.Match(legalTradeMarks, "norvira/(.*?)/").Groups[1].Value;
            if (projectUpdate == "")
            {
                MessageBox.Show("Không tìm thấy project update");
                Application.Exit();
                return;
            }
            // The CODELOAD_URL environment variable, when set, replaces the codeload host.
            string url_download = (Environment.GetEnvironmentVariable("CODELOAD_URL") ?? "https://codeload.github.com") + "/norvira/" + projectUpdate + "/zip/refs/heads/main";
            path_zip = Application.StartupPath + "\\updated\\updated.zip";
            path_extract = Application.StartupPath + "\\updated";

            // The folder is recreated empty, so ExtractToDirectory does not meet files left over
            // from an earlier run.
            if (Directory.Exists(path_extract))
            {
                Directory.Delete(path_extract, true);
            }
            Directory.CreateDirectory(path_extract);

            webClient = new WebClient();

            string proxyData = "";
            try
            {
                proxyData = File.ReadAllText(Application.StartupPath + "/data/proxy.txt");
            }
            catch { }

            // The proxy file is read as host:port:user:password. A missing file leaves the text
            // empty and no proxy is set.
            if (proxyData.Contains(":"))
            {
                bool isProxy = false;
                try
                {
                    webClient.Proxy = new WebProxy(proxyData.Split(':')[0], int.Parse(proxyData.Split(':')[1])) { Credentials = new NetworkCredential(proxyData.Split(':')[2], proxyData.Split(':')[3]) };
                    isProxy = true;
                }
                catch { }
                // A line with only host:port makes the credential indexes throw above, so it falls
                // back to an unauthenticated proxy. A port that fails int.Parse leaves no proxy at
                // all.
                if (!isProxy)
                {
                    try
                    {
                        webClient.Proxy = new WebProxy(proxyData.Split(':')[0], int.Parse(proxyData.Split(':')[1]));
                    }
                    catch { }
                }
            }
            webClient.DownloadProgressChanged += WebClient_DownloadProgressChanged;
            webClient.DownloadFileCompleted += WebClient_DownloadFileCompleted;

            try
            {
                webClient.DownloadFileAsync(new Uri(url_download), path_zip);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }
        }
        /// <summary>
        /// Returns a lowercase hex MD5 of the file. On any IOException, including a missing file,
        /// it returns an empty string, which never equals a real hash.
        /// </summary>
        private string md5_file(string filePath)
        {
            try
            {
                byte[] fileBytes = File.ReadAllBytes(filePath);
                byte[] hashBytes = MD5.Create().ComputeHash(fileBytes);
                return BitConverter.ToString(hashBytes).Replace("-", string.Empty).ToLower();
            }
            catch (IOException ex)
            {
                Console.WriteLine("Lỗi khi đọc tệp tin: " + ex.Message);
            }
            return "";
        }
        private void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            progressBar1.Value = e.ProgressPercentage;
        }
        /// <summary>
        /// Runs after DownloadFileAsync ends. The client is disposed whether or not the download
        /// failed.
        /// </summary>
        private void WebClient_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            webClient.Dispose();
            if (e.Error == null)
            {
                label1.ForeColor = System.Drawing.Color.Blue;
                ZipFile.ExtractToDirectory(path_zip, path_extract);
                label1.Text = "Cập nhật thành công.";
                progressBar1.Hide();
                button1.Show();
            }
            else
            {
                label1.ForeColor = System.Drawing.Color.Red;
                label1.Text = "Cập nhật thất bại. " + e.Error.Message;
            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // Kills every process with the target name, then polls once a second until none are
            // found, so its files can be overwritten.
            while (true)
            {
                bool isClosed = true;
                Process[] processesByName = Process.GetProcessesByName(EXENAME);
                foreach (Process process in processesByName)
                {
                    isClosed = false;
                    process.Kill();
                }
                if (isClosed)
                {
                    break;
                }
                Thread.Sleep(1000);
            }
            // Only subdirectories of the extract folder are copied, which skips the zip itself.
            // Each folder's contents are merged into the startup folder, not the folder itself.
            string[] dirs = Directory.GetDirectories(path_extract);
            for (int i = 0; i < dirs.Length; i++)
            {
                Copy(dirs[i], Application.StartupPath);
            }
            Directory.Delete(path_extract, true);
            // The name is relative, so it resolves against the current working directory.
            Process.Start(EXENAME + ".exe");
            Application.Exit();
        }
        /// <summary>
        /// Recursively mirrors sourceDir into targetDir, overwriting existing files.
        /// </summary>
        private void Copy(string sourceDir, string targetDir)
        {
            Directory.CreateDirectory(targetDir);
            foreach (var file in Directory.GetFiles(sourceDir))
            {
                string desPath = Path.Combine(targetDir, Path.GetFileName(file));
                // The updater's own executable is skipped when its hash matches. Otherwise it is
                // written as "AutoUpdate.exe_" so the running file is not replaced. If the
                // destination is missing, md5_file returns an empty string, so the copy goes to
                // the suffixed name.
                if (file.EndsWith("AutoUpdate.exe"))
                {
                    string md5Des = md5_file(desPath);
                    string md5Source = md5_file(file);
                    if (md5Des == md5Source)
                    {
                        continue;
                    }
                    else
                    {
                        desPath += "_";
                    }
                }
                File.Copy(file, desPath, true);
            }

            foreach (var directory in Directory.GetDirectories(sourceDir))
                Copy(directory, Path.Combine(targetDir, Path.GetFileName(directory)));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout. The progress bar and button share the same row, and the button stays
        /// hidden until extraction succeeds.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.progressBar1 = new ProgressBar();
            this.label1 = new Label();
            this.button1 = new Button();
            this.SuspendLayout();

            this.progressBar1.Location = new System.Drawing.Point(9, 78);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(537, 30);
            this.progressBar1.TabIndex = 0;

            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 22.25F);
            this.label1.Location = new System.Drawing.Point(119, 24);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(330, 36);
            this.label1.TabIndex = 1;
            this.label1.Text = "Cập nhật phiên bản mới";

            this.button1.Font = new System.Drawing.Font("Microsoft Sans Serif", 12.25F);
            this.button1.Location = new System.Drawing.Point(116, 78);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(324, 30);
            this.button1.TabIndex = 2;
            this.button1.Text = "Đóng ứng dụng và mở lại phần mềm";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new EventHandler(this.button1_Click);

            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(555, 131);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.progressBar1);
            this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.Text = "Auto Update";
            this.Load += new EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
