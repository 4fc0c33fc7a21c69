/*
 * Exercises the control panel end to end. Each test opens a real ControlPanelForm and reaches its
 * private buttons, labels and log box by reflection. It then checks the effects from outside: TCP
 * probes of ports 8181 and 3307, the process list, files in the bundle folder and the bundle's
 * mysql client. Tests share one pair of server processes, so most begin by killing them or by
 * waiting until both ports answer. WaitFor pumps the message loop while polling, so the form's
 * timers and handlers keep running during every wait.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CBTBrivaria.Tests
{
    /// <summary>
    /// Drives the real form on the bundle that is this test's output folder (ControlPanel.exe, the
    /// bundle's files and the stand-ins in stubs/). Servers left running are stopped at the end.
    /// </summary>
    public class ControlPanelFormTests : IClassFixture<ControlPanelFormTests.StopServersAtEnd>, IDisposable
    {
        /// <summary>
        /// Prefix of a status label for a running server; BothActive appends the port and closing
        /// parenthesis and compares the whole text.
        /// </summary>
        const string Active = "Aktif (Port ";
        /// <summary>
        /// The test output folder is treated as the bundle root, and every path below is built from
        /// it.
        /// </summary>
        static readonly string Bundle = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Set by Open; Field, Dispose and the helpers all act on the form opened last.
        /// </summary>
        ControlPanelForm form;

        /// <summary>
        /// xUnit creates one instance for the whole class and disposes it after the last test.
        /// </summary>
        public class StopServersAtEnd : IDisposable
        {
            public void Dispose() { StopServers(); }
        }

        /// <summary>
        /// Runs after each test, because xUnit makes a new class instance per test; closing the
        /// form leaves servers running.
        /// </summary>
        public void Dispose()
        {
            // A test may already have closed the form, and closing it twice is skipped.
            if (form != null && !form.IsDisposed) form.Close();
        }

        [Fact]
        public void OpeningThePanel_StartsBothServersAndTurnsGreen()
        {
            StopServers();
            Open();
            Assert.True(WaitFor(BothActive, 20));
            // The labels alone could be wrong, so real connections to both ports are checked too.
            Assert.True(BothAnswer());
            Assert.Contains("Layanan otomatis berjalan di background.", LogText());
            Assert.DoesNotContain("[ERR]", LogText());
        }

        [Fact]
        public void FirstRunSetup_MakesConfigDatabaseAndAccount_AndRunsOnlyOnce()
        {
            StopServers();
            // Removing httpd.conf and the MySQL data folder returns the bundle to first-run state,
            // so the form takes its setup path.
            string conf = Path.Combine(Bundle, "bin", "apache", "conf", "httpd.conf");
            File.Delete(conf);
            string data = Path.Combine(Bundle, "data", "mysql");
            if (Directory.Exists(data)) Directory.Delete(data, true);

            Open();
            Assert.Contains("Menjalankan setup database pertama kali...", LogText());
            // The long limit covers data setup and account creation; exit code 0 from USE shows
            // the account logs in and can see the database.
            Assert.True(WaitFor(() => Sql("cbtadmin", "CHANGE_ME", "USE cbt_brivaria_v4") == 0, 60), "app account cannot log in");
            Assert.True(WaitFor(() => PortOpen(8181), 10), "Apache does not serve with the written httpd.conf");
            Assert.True(File.Exists(conf));
            Assert.True(Directory.Exists(Path.Combine(data, "cbt_brivaria_v4")));

            // With config and data now in place, a second form must not run setup again.
            form.Close();
            Open();
            Assert.DoesNotContain("Menjalankan setup", LogText());
        }

        [Fact]
        public void Start_StartsBothStoppedServers()
        {
            OpenWithServersUp();
            StopServers();
            Click("btnStart");
            Assert.True(WaitFor(BothActive, 20));
            Assert.True(BothAnswer());
        }

        [Fact]
        public void Start_LeavesARunningMysqlAlone()
        {
            OpenWithServersUp();
            int[] before = Pids("mysqld");
            Click("btnStart");
            // A condition that never holds turns WaitFor into a two-second pause that keeps the
            // message loop running.
            WaitFor(() => false, 2);
            // Pids returns sorted ids, so an equal array means no mysqld was killed or added.
            Assert.Equal(before, Pids("mysqld"));
        }

        [Fact]
        public void Start_LogsAProgramThatCannotStartAndGoesOn()
        {
            OpenWithServersUp();
            StopServers();
            string httpd = Path.Combine(Bundle, "bin", "apache", "bin", "httpd.exe");
            // Renaming the executable makes Apache fail to start; finally puts it back even when
            // an assertion throws, so later tests still have it.
            File.Move(httpd, httpd + ".off");
            try
            {
                Click("btnStart");
                Assert.Contains("[ERR] Gagal menjalankan httpd.exe: ", LogText());
                Assert.Contains("Perintah Start selesai.", LogText());
                Assert.True(WaitFor(() => PortOpen(3307), 20));
            }
            finally { File.Move(httpd + ".off", httpd); }
        }

        [Fact]
        public void Stop_ClosesBothPortsAndKillsTheServers()
        {
            OpenWithServersUp();
            Click("btnStop");
            // Only the labels are polled; the ports and processes are then checked once.
            Assert.True(WaitFor(() => Status("lblApacheStatus") == "Berhenti" && Status("lblMysqlStatus") == "Berhenti", 5));
            Assert.False(PortOpen(8181) || PortOpen(3307));
            Assert.Empty(Pids("httpd"));
            Assert.Empty(Pids("mysqld"));
        }

        [Fact]
        public void Restart_StartsANewMysqlAndBothAnswer()
        {
            OpenWithServersUp();
            int[] before = Pids("mysqld");
            Click("btnRestart");
            Assert.True(WaitFor(BothAnswer, 20));
            Assert.NotEmpty(Pids("mysqld"));
            // No shared ids means the old mysqld was replaced, not left running.
            Assert.Empty(Pids("mysqld").Intersect(before));
        }

        [Fact]
        public void LiveStatus_ShowsAServerKilledOutsideThePanel()
        {
            OpenWithServersUp();
            // Killed without any button press, so the label can only change if the form polls
            // status on its own; Apache must stay active.
            foreach (Process p in Process.GetProcessesByName("mysqld")) p.Kill();
            Assert.True(WaitFor(() => Status("lblMysqlStatus") == "Berhenti", 5));
            Assert.StartsWith(Active, Status("lblApacheStatus"));
        }

        [Fact]
        public void OpenApp_StartsStoppedServersAndOpensTheAppUrl()
        {
            OpenWithServersUp();
            StopServers();
            Click("btnBrowser");
            Assert.Contains("Membuka browser ke http://localhost:8181/cbt-shimav4/ ...", LogText());
            Assert.True(WaitFor(BothAnswer, 20));
        }

        [Fact]
        public void Backup_WritesTheAppDatabaseBesideTheExe()
        {
            OpenWithServersUp();
            // Two known rows give the dump text that can be searched for afterwards.
            Assert.Equal(0, Sql("cbtadmin", "CHANGE_ME", "USE cbt_brivaria_v4; DROP TABLE IF EXISTS peserta; CREATE TABLE peserta (id INT PRIMARY KEY, nama VARCHAR(20)); INSERT INTO peserta VALUES (1, 'Ani Lestari'), (2, 'Budi Santoso');"));
            string[] before = Backups();

            Assert.Equal("Sukses", ClickAndCloseMessageBox("btnBackup"));
            // Exactly one new file must appear; comparing against the earlier list ignores older
            // backups.
            string file = Assert.Single(Backups().Except(before));
            Assert.Matches(@"backup_cbt_brivaria_\d{8}_\d{6}\.sql$", file);
            string dump = File.ReadAllText(file);
            Assert.Contains("Ani Lestari", dump);
            Assert.Contains("Budi Santoso", dump);
            Assert.Contains("Backup berhasil (", LogText());
        }

        [Fact]
        public void Backup_WarnsAndWritesNothingWhenMysqlIsDown()
        {
            OpenWithServersUp();
            StopServers();
            string[] before = Backups();
            Assert.Equal("Peringatan", ClickAndCloseMessageBox("btnBackup"));
            Assert.Equal(before, Backups());
        }

        [Fact]
        public void Backup_ReportsAFailedDump()
        {
            OpenWithServersUp();
            // Dropping the database makes the dump fail. A null caption means no other form opened
            // during the click. finally recreates the database empty, without its tables.
            Assert.Equal(0, Sql("root", "", "DROP DATABASE cbt_brivaria_v4"));
            try
            {
                Assert.Null(ClickAndCloseMessageBox("btnBackup"));
                Assert.Contains("[ERR] Gagal membuat backup database.", LogText());
            }
            finally { Sql("root", "", "CREATE DATABASE cbt_brivaria_v4"); }
        }

        [Fact]
        public void Closing_LeavesTheServersRunning()
        {
            OpenWithServersUp();
            form.Close();
            // One second of message pumping lets close handling finish before the ports are
            // probed.
            WaitFor(() => false, 1);
            Assert.True(BothAnswer());
        }

        void Open()
        {
            form = new ControlPanelForm();
            form.Show();
        }

        void OpenWithServersUp()
        {
            Open();
            Assert.True(WaitFor(BothAnswer, 60), "servers did not start:\n" + LogText());
        }

        T Field<T>(string name)
        {
            // Reads a non-public instance field by name. A renamed field makes GetField return
            // null and this line throw.
            return (T)typeof(ControlPanelForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        bool BothActive() { return Status("lblApacheStatus") == Active + "8181)" && Status("lblMysqlStatus") == Active + "3307)"; }
        void Click(string button) { Field<Button>(button).PerformClick(); }
        string Status(string label) { return Field<Label>(label).Text; }
        string LogText() { return Field<TextBox>("txtLog").Text; }
        /// <summary>
        /// Only the top level of the bundle folder is searched.
        /// </summary>
        static string[] Backups() { return Directory.GetFiles(Bundle, "backup_*.sql"); }

        /// <summary>Clicks a button that may show a modal message box; closes it and returns its caption.</summary>
        string ClickAndCloseMessageBox(string button)
        {
            string caption = null;
            // This Timer ticks on the UI thread. The test expects ticks to keep arriving while the
            // box's modal loop blocks PerformClick, so the handler can close it.
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += delegate
            {
                // Any open form other than the panel counts as the box. ToArray takes a copy
                // first, because closing forms changes OpenForms. caption keeps the last one
                // closed.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray())
                {
                    caption = box.Text;
                    box.Close();
                }
            };
            timer.Start();
            // Stopping in finally keeps the timer from closing forms during later calls.
            try { Click(button); } finally { timer.Stop(); }
            return caption;
        }

        /// <summary>Kills the servers as Stop does and waits until both ports are closed.</summary>
        static void StopServers()
        {
            foreach (Process p in Process.GetProcessesByName("httpd").Concat(Process.GetProcessesByName("mysqld")))
            {
                // A process may exit between listing and Kill; that exception is ignored.
                try { p.Kill(); } catch { }
            }
            Assert.True(WaitFor(() => !PortOpen(8181) && !PortOpen(3307), 10));
        }

        /// <summary>Live processes of this name; a killed one is listed as a zombie until init reaps it.</summary>
        static int[] Pids(string name)
        {
            return Process.GetProcessesByName(name).Select(p => p.Id).Where(id =>
            {
                // In /proc/<id>/stat the state follows the parenthesised name, so ") Z " marks a
                // zombie; a process gone before the read raises IOException and is left out.
                try { return !File.ReadAllText("/proc/" + id + "/stat").Contains(") Z "); }
                catch (IOException) { return false; }
            }).OrderBy(id => id).ToArray();
        }

        static bool BothAnswer() { return PortOpen(8181) && PortOpen(3307); }

        static bool PortOpen(int port)
        {
            // A connection counts as open only if something accepts it; it is closed again at
            // once.
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }

        /// <summary>Runs SQL through the bundle's mysql client; returns its exit code.</summary>
        static int Sql(string user, string password, string sql)
        {
            // The SQL goes inside double quotes on the command line, so it must not contain a
            // double quote itself.
            var psi = new ProcessStartInfo(Path.Combine(Bundle, "bin", "mysql", "bin", "mysql.exe"),
                "-u " + user + " -h 127.0.0.1 -P 3307 -e \"" + sql + "\"");
            psi.UseShellExecute = false;
            // The password is given through MYSQL_PWD, not as an argument.
            psi.EnvironmentVariables["MYSQL_PWD"] = password;
            using (Process p = Process.Start(psi))
            {
                // No timeout here: a client that hangs blocks the test.
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        static bool WaitFor(Func<bool> condition, int seconds)
        {
            var watch = Stopwatch.StartNew();
            // The condition is checked before any sleep or timeout test. It therefore runs at
            // least once, and a condition that is already true returns at once.
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds) return false;
                // The tests run on the form's thread, so without DoEvents no form timer or handler
                // could run while polling.
                Application.DoEvents();
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
