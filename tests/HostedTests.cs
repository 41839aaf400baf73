/*
 * Runs the search programs end to end. ActiveLibrary first indexes a one-file library and commits
 * it as the active library. One test launches the SynServerClient example under mono and reads its
 * printed report. The other stores proxy settings through ProxyForm with ErrorReportServer on a
 * free loopback port as the proxy, opens the search window by reflection on an STA thread, logs an
 * error and closes the window, then reads the case file the server wrote. Its finally block clears
 * the proxy settings and kills the server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Synopsis.Globals;
using Xunit;

namespace Synopsis.Tests
{
    /// <summary>
    /// The SynServer example client, and the error report sent when the search window closes.
    /// </summary>
    public class HostedTests
    {
        static TestLibrary ActiveLibrary(string word)
        {
            var lib = new TestLibrary();
            lib.Write("hosted.txt", word + " text");
            lib.Index("-fullindex", "-files");
            // Both calls, in this order, make lib the active library for the searches that follow.
            ConfigMgr.markNewActiveLib(lib.Lib);
            ConfigMgr.commitMarkedLibs();
            return lib;
        }

        [Fact]
        public void Example_client_shows_the_window_searches_and_closes_it()
        {
            ActiveLibrary("orchid");
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(TestLibrary.Bin, "SynServerClient.exe") + "\" orchid")
            { UseShellExecute = false, RedirectStandardOutput = true };
            // MONO_IOMAP=all makes mono match file paths without regard to case and slash
            // direction.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            string output;
            using (var p = Process.Start(psi))
            {
                // Output is read to the end before waiting, so a full pipe cannot block the child
                // process.
                output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
            }
            Assert.Contains("visible: True", output);
            Assert.Contains("text: orchid", output);
            Assert.Contains("done: close", output);
            // The results page written to the display folder must list the indexed file.
            Assert.Contains("hosted.txt", File.ReadAllText(Path.Combine(ConfigMgr.pathDisplayUser(), "main.html")));
        }

        static int FreePort()
        {
            // Port 0 lets the system choose a free port. The listener stops at once, so the port
            // is only likely to be free when it is used later.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void Closing_the_search_window_reports_the_errors_through_the_proxy()
        {
            ActiveLibrary("tulip");
            string cases = Path.Combine(TestLibrary.NewRoot(), "cases");
            int port = FreePort();
            var server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(TestLibrary.Bin, "ErrorReportServer.exe") + "\" " + port + " \"" + cases + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                // the report goes to the server in the code, through the proxy the dialog stores
                using (var dialog = new Synopsis.Products.ProxyForm())
                {
                    dialog.useProxy.Checked = true;
                    dialog.host.Text = "127.0.0.1";
                    dialog.port.Text = port.ToString();
                    dialog.user.Text = "user";
                    dialog.pwd.Text = "secret";
                    Assert.True(dialog.save());
                }
                bool useProxy; string host, user, pwd; int savedPort;
                ProxyMgr.getProxySettings(out useProxy, out host, out savedPort, out user, out pwd);
                Assert.Equal(new object[] { true, "127.0.0.1", port, "user", "secret" }, new object[] { useProxy, host, savedPort, user, pwd });
                // The short wait gives the server time to start listening before the proxy check
                // connects to it.
                Thread.Sleep(500);
                Assert.True(ProxyMgr.getProxySettingsOk());
                // A fresh free port has no server behind it, so the check must fail. The working
                // settings are stored again before the window opens.
                ProxyMgr.setProxySettings(true, "127.0.0.1", FreePort(), null, null);
                Assert.False(ProxyMgr.getProxySettingsOk());
                ProxyMgr.setProxySettings(true, "127.0.0.1", port, "user", "secret");

                // Main is non-public, so it is found by reflection in the SynopsisSearch assembly.
                // It runs on its own STA thread, which Windows Forms requires.
                MethodInfo main = Type.GetType("Synopsis.DisplayCore.StartSynopsis, SynopsisSearch").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
                var ui = new Thread(() => main.Invoke(null, null));
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();
                Form gui = null;
                // Polls up to 200 times at 100 ms intervals, about 20 seconds, for the search
                // window to appear.
                for (int i = 0; i < 200 && gui == null; i++, Thread.Sleep(100))
                    gui = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "SearchGui");
                Assert.NotNull(gui);
                Logging.errMsg("one error to report", new InvalidOperationException("broken tulip"));
                // The close is marshalled to the UI thread with BeginInvoke, and Join waits up to
                // 60 seconds for Main to return.
                gui.BeginInvoke(new MethodInvoker(gui.Close));
                Assert.True(ui.Join(60000));

                // Single requires that the server wrote exactly one case file.
                string report = File.ReadAllText(Directory.GetFiles(cases).Single());
                Assert.Contains("broken tulip", report);
                Assert.Contains("support.vendor.example", report);
            }
            finally
            {
                ProxyMgr.setProxySettings(false, null, 0, null, null);
                server.Kill();
            }
        }
    }
}
