using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

namespace CBTBrivaria
{
    /// <summary>
    /// CBT Brivaria v4 - Dashboard Form Native Windows Forms.
    /// Menjalankan Apache & MySQL secara transparan di background (CreateNoWindow = true).
    /// Port: 8181 (HTTP) & 3307 (MySQL).
    /// </summary>
    public class ControlPanelForm : Form
    {
        /// <summary>
        /// Neither port is passed to the servers when they start, so status checks only work if the
        /// configuration files listen on these same numbers.
        /// </summary>
        private const int APP_PORT = 8181;
        private const int DB_PORT = 3307;
        private const string APP_URL = "http://localhost:8181/cbt-shimav4/";
        /// <summary>
        /// The dump tool receives this through the MYSQL_PWD environment variable rather than on
        /// its command line.
        /// </summary>
        private const string DB_PASSWORD = "CHANGE_ME";

        /// <summary>
        /// Application root is the executable's folder, or that folder's parent when it is
        /// app-scripts; every other path below is built from it.
        /// </summary>
        private string appDir;
        private string apacheExe;
        private string mysqlExe;
        private string mysqldumpExe;
        private string apacheConf;
        private string mysqlConf;
        private string dataDir;
        private string logsDir;

        // UI Controls
        private Panel headerPanel;
        private Label lblHeaderTitle;
        private Label lblHeaderSub;

        private GroupBox grpStatus;
        private Label dotApache;
        private Label lblApacheTitle;
        private Label lblApacheStatus;
        private Label dotMysql;
        private Label lblMysqlTitle;
        private Label lblMysqlStatus;

        private Button btnStart;
        private Button btnStop;
        private Button btnRestart;
        private Button btnBrowser;
        private Button btnBackup;
        private Label lblUrl;

        private TextBox txtLog;
        private System.Windows.Forms.Timer timerStatus;

        public ControlPanelForm()
        {
            // Paths must be set before the controls are built, because InitializeComponent reads
            // appDir for the icon and the Load handler uses every path.
            InitializePaths();
            InitializeComponent();
        }

        private void InitializePaths()
        {
            // Direktori lokasi executable berada di app-scripts/, root aplikasi adalah satu level di atas
            appDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Penyesuaian direktori jika berjalan di app-scripts
            if (appDir.EndsWith("\\app-scripts", StringComparison.OrdinalIgnoreCase))
            {
                // Example: C:\x\app-scripts becomes C:\x.
                appDir = Path.GetDirectoryName(appDir);
            }

            apacheExe = Path.Combine(appDir, "bin", "apache", "bin", "httpd.exe");
            mysqlExe = Path.Combine(appDir, "bin", "mysql", "bin", "mysqld.exe");
            mysqldumpExe = Path.Combine(appDir, "bin", "mysql", "bin", "mysqldump.exe");
            apacheConf = Path.Combine(appDir, "bin", "apache", "conf", "httpd.conf");
            mysqlConf = Path.Combine(appDir, "bin", "mysql", "my.ini");
            dataDir = Path.Combine(appDir, "data", "mysql");
            logsDir = Path.Combine(appDir, "logs");

            if (!Directory.Exists(logsDir))
            {
                // Any failure here is ignored so that startup continues.
                try { Directory.CreateDirectory(logsDir); } catch { }
            }

            // Prepend paths ke environment var PATH utama untuk mencegah LoadLibrary error
            string phpDir = Path.Combine(appDir, "bin", "php");
            string apacheBin = Path.Combine(appDir, "bin", "apache", "bin");
            string mysqlBin = Path.Combine(appDir, "bin", "mysql", "bin");
            string sysPath = Environment.GetEnvironmentVariable("PATH") ?? "";
            // Child processes started with UseShellExecute false inherit this process's PATH, so
            // the servers look for DLLs in the bundled folders before any system copies.
            Environment.SetEnvironmentVariable("PATH", phpDir + ";" + apacheBin + ";" + mysqlBin + ";" + sysPath);
        }

        /// <summary>
        /// Places every control at absolute pixel positions inside the fixed 540x440 window and
        /// wires the handlers; the servers start from the Load handler, not from the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "CBT Brivaria v4 - Server Control Panel";
            this.Size = new Size(540, 440);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.BackColor = Color.FromArgb(245, 247, 250);

            // Icon aplikasi
            try
            {
                string iconPath = Path.Combine(appDir, "app.ico");
                if (File.Exists(iconPath))
                {
                    this.Icon = new Icon(iconPath);
                }
            }
            catch { }

            // ==== Header Panel ====
            headerPanel = new Panel();
            headerPanel.Size = new Size(540, 65);
            headerPanel.Location = new Point(0, 0);
            headerPanel.BackColor = Color.FromArgb(163, 0, 0); // Merah khas CBT Brivaria

            lblHeaderTitle = new Label();
            lblHeaderTitle.Text = "CBT BRIVARIA v4";
            lblHeaderTitle.Font = new Font("Segoe UI", 14, FontStyle.Bold);
            lblHeaderTitle.ForeColor = Color.White;
            lblHeaderTitle.Location = new Point(18, 10);
            lblHeaderTitle.AutoSize = true;

            lblHeaderSub = new Label();
            lblHeaderSub.Text = "Standalone Server Manager | BRIVARIA SMART Exam";
            lblHeaderSub.Font = new Font("Segoe UI", 8.5f);
            lblHeaderSub.ForeColor = Color.FromArgb(255, 220, 220);
            lblHeaderSub.Location = new Point(20, 36);
            lblHeaderSub.AutoSize = true;

            headerPanel.Controls.Add(lblHeaderTitle);
            headerPanel.Controls.Add(lblHeaderSub);
            this.Controls.Add(headerPanel);

            // ==== Status Panel ====
            grpStatus = new GroupBox();
            grpStatus.Text = " Status Layanan ";
            grpStatus.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            grpStatus.Location = new Point(18, 75);
            grpStatus.Size = new Size(488, 85);
            grpStatus.BackColor = Color.White;

            // Apache Status
            dotApache = new Label();
            dotApache.Text = "●";
            dotApache.Font = new Font("Segoe UI", 14);
            dotApache.ForeColor = Color.Gray;
            dotApache.Location = new Point(18, 26);
            dotApache.Size = new Size(20, 24);

            lblApacheTitle = new Label();
            lblApacheTitle.Text = "Web Server (Apache :" + APP_PORT + ")";
            lblApacheTitle.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            lblApacheTitle.Location = new Point(40, 28);
            lblApacheTitle.Size = new Size(190, 20);

            lblApacheStatus = new Label();
            lblApacheStatus.Text = "Memeriksa...";
            lblApacheStatus.Font = new Font("Segoe UI", 8.5f);
            lblApacheStatus.ForeColor = Color.Gray;
            lblApacheStatus.Location = new Point(40, 48);
            lblApacheStatus.Size = new Size(190, 20);

            // MySQL Status
            dotMysql = new Label();
            dotMysql.Text = "●";
            dotMysql.Font = new Font("Segoe UI", 14);
            dotMysql.ForeColor = Color.Gray;
            dotMysql.Location = new Point(255, 26);
            dotMysql.Size = new Size(20, 24);

            lblMysqlTitle = new Label();
            lblMysqlTitle.Text = "Database (MySQL :" + DB_PORT + ")";
            lblMysqlTitle.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            lblMysqlTitle.Location = new Point(277, 28);
            lblMysqlTitle.Size = new Size(190, 20);

            lblMysqlStatus = new Label();
            lblMysqlStatus.Text = "Memeriksa...";
            lblMysqlStatus.Font = new Font("Segoe UI", 8.5f);
            lblMysqlStatus.ForeColor = Color.Gray;
            lblMysqlStatus.Location = new Point(277, 48);
            lblMysqlStatus.Size = new Size(190, 20);

            grpStatus.Controls.Add(dotApache);
            grpStatus.Controls.Add(lblApacheTitle);
            grpStatus.Controls.Add(lblApacheStatus);
            grpStatus.Controls.Add(dotMysql);
            grpStatus.Controls.Add(lblMysqlTitle);
            grpStatus.Controls.Add(lblMysqlStatus);
            this.Controls.Add(grpStatus);

            // ==== Aksi Panel ====
            Panel actionPanel = new Panel();
            actionPanel.Location = new Point(18, 170);
            actionPanel.Size = new Size(488, 75);

            btnStart = CreateButton("▶ Start", 0, 0, 92, 32, Color.FromArgb(40, 167, 69), Color.White);
            btnStop = CreateButton("■ Stop", 98, 0, 92, 32, Color.FromArgb(220, 53, 69), Color.White);
            btnRestart = CreateButton("↻ Restart", 196, 0, 92, 32, Color.FromArgb(255, 153, 0), Color.White);
            btnBrowser = CreateButton("🌐 Buka Aplikasi", 294, 0, 194, 32, Color.FromArgb(13, 110, 253), Color.White);
            
            btnBackup = CreateButton("💾 Backup Database", 0, 38, 190, 30, Color.FromArgb(108, 117, 125), Color.White);
            
            lblUrl = new Label();
            lblUrl.Text = "URL: " + APP_URL;
            lblUrl.Font = new Font("Segoe UI", 8.5f, FontStyle.Italic);
            lblUrl.ForeColor = Color.DimGray;
            lblUrl.Location = new Point(200, 44);
            lblUrl.Size = new Size(285, 20);

            actionPanel.Controls.Add(btnStart);
            actionPanel.Controls.Add(btnStop);
            actionPanel.Controls.Add(btnRestart);
            actionPanel.Controls.Add(btnBrowser);
            actionPanel.Controls.Add(btnBackup);
            actionPanel.Controls.Add(lblUrl);
            this.Controls.Add(actionPanel);

            // ==== Log TextBox ====
            txtLog = new TextBox();
            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.Font = new Font("Consolas", 8.5f);
            txtLog.BackColor = Color.FromArgb(30, 30, 30);
            txtLog.ForeColor = Color.FromArgb(220, 220, 220);
            txtLog.Location = new Point(18, 252);
            txtLog.Size = new Size(488, 130);
            this.Controls.Add(txtLog);

            // Event Handlers
            btnStart.Click += delegate { 
                Log("Memulai MySQL & Apache di background...");
                StartMysql();
                StartApache();
                UpdateStatus();
                Log("Perintah Start selesai.");
            };

            btnStop.Click += delegate { 
                Log("Menghentikan semua layanan...");
                StopAll();
                UpdateStatus();
                Log("Layanan telah dihentikan.");
            };

            btnRestart.Click += delegate { 
                Log("Me-restart layanan...");
                StopAll();
                Thread.Sleep(800);
                StartMysql();
                StartApache();
                UpdateStatus();
                Log("Restart selesai.");
            };

            btnBrowser.Click += delegate { 
                if (!IsPortOpen(APP_PORT))
                {
                    Log("Memulai server terlebih dahulu...");
                    StartMysql();
                    StartApache();
                    Thread.Sleep(1200);
                    UpdateStatus();
                }
                Log("Membuka browser ke " + APP_URL + " ...");
                try { Process.Start(APP_URL); } catch { }
            };

            btnBackup.Click += delegate { 
                DoBackup();
            };

            timerStatus = new System.Windows.Forms.Timer();
            timerStatus.Interval = 2000;
            timerStatus.Tick += delegate { UpdateStatus(); };

            this.Load += delegate { 
                Log("Control Panel aktif. Menyiapkan layanan...");
                EnsureConfig();
                StartMysql();
                StartApache();
                UpdateStatus();
                timerStatus.Start();
                Log("Layanan otomatis berjalan di background.");
            };

            this.FormClosing += delegate { 
                // Jangan matikan server saat Control Panel ditutup (background services tetap berjalan!)
                timerStatus.Stop();
            };
        }

        /// <summary>
        /// Gives each action button the same flat, borderless, bold look; the caller adds it to a
        /// container.
        /// </summary>
        private Button CreateButton(string text, int x, int y, int w, int h, Color bg, Color fg)
        {
            Button btn = new Button();
            btn.Text = text;
            btn.Location = new Point(x, y);
            btn.Size = new Size(w, h);
            btn.BackColor = bg;
            btn.ForeColor = fg;
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 0;
            btn.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            btn.Cursor = Cursors.Hand;
            return btn;
        }

        private void Log(string message)
        {
            // Returns silently once the log box has been disposed.
            if (txtLog.IsDisposed) return;
            string timestamp = DateTime.Now.ToString("HH:mm:ss");
            txtLog.AppendText("[" + timestamp + "] " + message + "\r\n");
        }

        private bool IsPortOpen(int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    var result = client.BeginConnect("127.0.0.1", port, null, null);
                    // A refused connection can also signal the handle quickly, so true here does
                    // not yet mean connected; EndConnect then throws and the catch returns false.
                    bool success = result.AsyncWaitHandle.WaitOne(300);
                    if (success)
                    {
                        client.EndConnect(result);
                        return true;
                    }
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Launches without waiting or keeping the handle, so only launch failures are logged; a
        /// program that exits right after starting goes unreported.
        /// </summary>
        private void RunHidden(string fileName, string arguments, string workDir)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = fileName;
                psi.Arguments = arguments;
                psi.WorkingDirectory = workDir;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.CreateNoWindow = true;
                // UseShellExecute must be false for CreateNoWindow to take effect and for the
                // child to inherit the modified PATH.
                psi.UseShellExecute = false;
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                Log("[ERR] Gagal menjalankan " + Path.GetFileName(fileName) + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Kills every running process with this image name, including ones this form did not
        /// start; per-process errors such as an already exited process are ignored.
        /// </summary>
        private void KillProcesses(string name)
        {
            Process[] procs = Process.GetProcessesByName(name);
            for (int i = 0; i < procs.Length; i++)
            {
                try { procs[i].Kill(); } catch { }
            }
        }

        private void EnsureConfig()
        {
            // Setup pertama kali dijalankan jika konfigurasi Apache atau database aplikasi belum ada
            string cbtDbDir = Path.Combine(dataDir, "cbt_brivaria_v4");
            // First-run setup triggers when either the web server config or the application's
            // database folder is missing.
            if (!File.Exists(apacheConf) || !Directory.Exists(cbtDbDir))
            {
                string setupScript = Path.Combine(appDir, "setup-first-run.bat");
                if (File.Exists(setupScript))
                {
                    Log("Menjalankan setup database pertama kali...");
                    // cmd /c strips the outermost quote pair when the line begins with a quote, so
                    // the extra pair keeps the quoted script path and root folder intact.
                    RunHidden("cmd.exe", "/c \"\"" + setupScript + "\" \"" + appDir + "\"\"", appDir);
                    // The script is not awaited; this fixed 4 s wait is all the time setup gets
                    // before the servers start.
                    Thread.Sleep(4000);
                }
            }
        }

        private void StartMysql()
        {
            // Does nothing if the database port already answers.
            if (IsPortOpen(DB_PORT)) return;

            // A missing system-schema folder under dataDir marks an uninitialised data directory,
            // so the server first runs once with --initialize-insecure and gets 2 s before the
            // real start with the my.ini settings.
            if (!Directory.Exists(Path.Combine(dataDir, "mysql")))
            {
                RunHidden(mysqlExe, "--initialize-insecure --basedir=\"" + Path.Combine(appDir, "bin", "mysql") + "\" --datadir=\"" + dataDir + "\" --console", Path.Combine(appDir, "bin", "mysql"));
                Thread.Sleep(2000);
            }
            RunHidden(mysqlExe, "--defaults-file=\"" + mysqlConf + "\" --standalone --console", Path.Combine(appDir, "bin", "mysql"));
        }

        private void StartApache()
        {
            // Skips the launch whenever something already answers on the HTTP port.
            if (IsPortOpen(APP_PORT)) return;
            RunHidden(apacheExe, "-f \"" + apacheConf + "\"", Path.Combine(appDir, "bin", "apache"));
        }

        private void StopAll()
        {
            // Stops the web server before the database.
            KillProcesses("httpd");
            KillProcesses("mysqld");
        }

        /// <summary>
        /// Probes both ports on every call, up to 300 ms each, and colours each dot and label green
        /// when open and red when closed. The timer calls it every 2 s, and each button action
        /// calls it too.
        /// </summary>
        private void UpdateStatus()
        {
            bool httpOpen = IsPortOpen(APP_PORT);
            bool dbOpen = IsPortOpen(DB_PORT);

            if (httpOpen)
            {
                dotApache.ForeColor = Color.FromArgb(40, 167, 69);
                lblApacheStatus.Text = "Aktif (Port " + APP_PORT + ")";
                lblApacheStatus.ForeColor = Color.FromArgb(40, 167, 69);
            }
            else
            {
                dotApache.ForeColor = Color.FromArgb(220, 53, 69);
                lblApacheStatus.Text = "Berhenti";
                lblApacheStatus.ForeColor = Color.FromArgb(220, 53, 69);
            }

            if (dbOpen)
            {
                dotMysql.ForeColor = Color.FromArgb(40, 167, 69);
                lblMysqlStatus.Text = "Aktif (Port " + DB_PORT + ")";
                lblMysqlStatus.ForeColor = Color.FromArgb(40, 167, 69);
            }
            else
            {
                dotMysql.ForeColor = Color.FromArgb(220, 53, 69);
                lblMysqlStatus.Text = "Berhenti";
                lblMysqlStatus.ForeColor = Color.FromArgb(220, 53, 69);
            }
        }

        private void DoBackup()
        {
            // The dump needs a live server, so a closed port only shows a warning.
            if (!IsPortOpen(DB_PORT))
            {
                MessageBox.Show("MySQL belum berjalan. Silakan klik 'Start' terlebih dahulu.", "Peringatan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // The stamp has one-second resolution, so two backups in the same second target the
            // same file name.
            string backupFile = Path.Combine(appDir, "backup_cbt_brivaria_" + timestamp + ".sql");
            Log("Membuat backup database ke: " + Path.GetFileName(backupFile) + " ...");

            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = mysqldumpExe;
                // --single-transaction takes a consistent snapshot of transactional tables without
                // locking them, and --result-file makes the tool write the file itself.
                psi.Arguments = "-u cbtadmin -P " + DB_PORT + " -h 127.0.0.1 --single-transaction --result-file=\"" + backupFile + "\" cbt_brivaria_v4";
                psi.EnvironmentVariables["MYSQL_PWD"] = DB_PASSWORD;
                psi.WorkingDirectory = appDir;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;

                Process pDump = Process.Start(psi);
                // Blocks until the dump finishes.
                pDump.WaitForExit();

                // Success needs exit code 0 and a non-empty file: a failed dump may already have
                // written its header to the file.
                if (pDump.ExitCode == 0 && File.Exists(backupFile) && new FileInfo(backupFile).Length > 0)
                {
                    // Integer division rounds down: a 1500-byte file logs as 1 KB, and anything
                    // under 1024 bytes logs as 0 KB.
                    long sizeKb = new FileInfo(backupFile).Length / 1024;
                    Log("Backup berhasil (" + sizeKb + " KB): " + Path.GetFileName(backupFile));
                    MessageBox.Show("Backup database berhasil dibuat!\nLokasi: " + backupFile, "Sukses", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    Log("[ERR] Gagal membuat backup database.");
                }
            }
            catch (Exception ex)
            {
                Log("[ERR] Backup error: " + ex.Message);
            }
        }

        /// <summary>
        /// Windows Forms requires a single-threaded apartment, and Run blocks until the form
        /// closes.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new ControlPanelForm());
        }
    }
}
