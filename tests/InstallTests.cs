/*
 * Runs InstallUtil.exe over the installer assembly in a copied program folder, first to install
 * and then with /u to uninstall. Each run is a child process whose config and home folders point
 * into a temp root. Before that, the test sets up the user side in-process by switching
 * XDG_CONFIG_HOME. It then checks the machine config file and registry entry that install writes,
 * and the library, user folders, machine file and registry key that uninstall removes.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Synopsis.Config.TaskScheduler;
using Synopsis.Globals;
using Xunit;

namespace Synopsis.Tests
{
    public class InstallTests
    {
        /// <summary>
        /// Arguments are joined as given, so callers quote the assembly path themselves. Returns
        /// the child's exit code after waiting with no timeout.
        /// </summary>
        static int Host(string prog, string env, string home, params string[] args)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(prog, "InstallUtil.exe") + "\" " + string.Join(" ", args)) { UseShellExecute = false };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = env;
            psi.EnvironmentVariables["HOME"] = home;
            using (var p = Process.Start(psi)) { p.WaitForExit(); return p.ExitCode; }
        }

        [Fact]
        public void Install_writes_machine_config_and_path_and_uninstall_removes_libraries_folders_tasks_and_settings()
        {
            string root = TestLibrary.NewRoot();
            string prog = Path.Combine(root, "prog"), cfg = Path.Combine(root, "cfg"), home = Path.Combine(root, "home");
            Directory.CreateDirectory(Path.Combine(prog, "config"));
            // The program folder holds just these four assemblies and an empty config folder.
            foreach (string f in new[] { "InstallUtil.exe", "SynopsisInstall.dll", "Globals.dll", "TaskScheduler.dll" })
                File.Copy(Path.Combine(TestLibrary.Bin, f), Path.Combine(prog, f));
            string lib = Path.Combine(root, "mylib");
            string userEnv = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            try
            {
                // the user's side as setup leaves it: user files, a library in the history, its tasks
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", cfg);
                ConfigMgr.copyUserFiles();
                // Creates a library at mylib with the temp root as its only indexed folder, so
                // uninstall has a real library folder to delete.
                LibCreator.createLibConfig(lib, false, true, new System.Collections.ArrayList { root }, false, null, false, true, true, "x");
                ConfigMgr.addToLibHistory(lib, ConfigMgr.getLibConfig(lib));
                new IndexScheduler().createTask(new IndexScheduleFrequent(true, true, true, LocationType.Email), "IndexerConsole.exe", "t.xml");
                Assert.NotEmpty(Directory.GetFiles(ConfigMgr.pathConfigUser(), "*task*"));
            }
            finally
            {
                // Restored in finally, so even a failed setup step leaves later tests with this
                // process's own config folder.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", userEnv);
            }

            Assert.Equal(0, Host(prog, cfg, home, "\"" + Path.Combine(prog, "SynopsisInstall.dll") + "\""));
            Assert.Contains("<osSerial>", File.ReadAllText(Path.Combine(prog, "config", "machine.xml")));
            Assert.Equal(prog, Registry.LocalMachine.OpenSubKey("Software\\CALRAREX\\Enterprise Search 1.5").GetValue("installpath"));

            Assert.Equal(0, Host(prog, cfg, home, "/u", "\"" + Path.Combine(prog, "SynopsisInstall.dll") + "\""));
            Assert.False(Directory.Exists(lib));
            string app = Path.Combine(cfg, "calrarex enterprise search");
            foreach (string d in new[] { "config", "display", "temp", "Logging", "Launch" })
                Assert.False(Directory.Exists(Path.Combine(app, d)), d);
            Assert.False(File.Exists(Path.Combine(prog, "config", "machine.xml")));
            Assert.Null(Registry.LocalMachine.OpenSubKey("Software\\CALRAREX"));
        }
    }
}
