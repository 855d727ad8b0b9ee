/*
 * Tests ClientMonitorComms over a named channel, with a fresh GUID-based name per test so no test
 * sees another's data. The tests cover opening, sending and receiving with a timeout, the size
 * cap, closing, and a send from a second process.
 */
using System;
using System.Diagnostics;
using System.IO;
using AlneMex;
using Xunit;

namespace RestoreSure.Tests
{
    public class AlneMexTests
    {
        private static string NewName()
        {
            // Format N gives 32 hex digits without hyphens.
            return "AlneMexTest_" + Guid.NewGuid().ToString("N");
        }

        private static ClientMonitorComms Open(string szName)
        {
            ClientMonitorComms cmc = new ClientMonitorComms(szName);
            Assert.True(cmc.OpenIPC(true));
            return cmc;
        }

        [Fact]
        public void OpenIPCOpensTheNamedChannel()
        {
            ClientMonitorComms cmc = new ClientMonitorComms(NewName());
            // SetData fails until OpenIPC has been called.
            Assert.False(cmc.SetData("not open yet"));
            Assert.True(cmc.OpenIPC(true));
            Assert.True(cmc.SetData("open"));
            cmc.CloseIPC();
        }

        [Fact]
        public void GetDataReturnsTheTextAnotherProcessSet()
        {
            // .../tests/RestoreSure.Tests/bin/<Configuration>/net48 -> .../examples/AlneMexExample/bin/<Configuration>/net48
            DirectoryInfo di = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'));
            // Five parents up from bin/<Configuration>/net48 is the repository root. The last two
            // folder names are reused so the example comes from the same configuration and
            // framework; TrimEnd first drops the trailing slash of BaseDirectory.
            string szExe = Path.Combine(di.Parent.Parent.Parent.Parent.Parent.FullName, "examples", "AlneMexExample",
                "bin", di.Parent.Name, di.Name, "AlneMexExample.exe");
            string szName = NewName();
            ClientMonitorComms cmc = Open(szName);
            // Starts the example under mono in its send mode with this channel's name; the line
            // written to its standard input is the text expected back.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + szExe + "\" send " + szName);
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true;
            using (Process p = Process.Start(psi))
            {
                p.StandardInput.WriteLine("hello from the other process");
                string szData = "";
                // Waits up to 30 s for the text. Standard input is closed only afterwards, and the
                // child is then expected to exit.
                bool bGot = cmc.GetData(ref szData, 30000);
                p.StandardInput.Close();
                Assert.True(p.WaitForExit(30000));
                Assert.True(bGot);
                // The received text carries a numeric prefix and a colon before the sent text.
                Assert.Matches("^[0-9]+:hello from the other process$", szData);
            }
            cmc.CloseIPC();
        }

        [Fact]
        public void GetDataTimesOutWhenNothingWasSent()
        {
            ClientMonitorComms cmc = Open(NewName());
            string szData = "unchanged";
            Assert.False(cmc.GetData(ref szData, 200));
            // A timed-out GetData leaves the ref argument as it was.
            Assert.Equal("unchanged", szData);
            cmc.CloseIPC();
        }

        [Fact]
        public void SetDataCutsATextOverTheBuffer()
        {
            ClientMonitorComms cmc = Open(NewName());
            string szData = "";
            Assert.True(cmc.SetData(new string('x', 20000)));
            Assert.True(cmc.GetData(ref szData, 1000));
            // The 20000 characters are cut so the whole received text, prefix included, is 16382
            // characters.
            Assert.Equal(16382, szData.Length);
            Assert.Matches("^[0-9]+:x+$", szData);
            cmc.CloseIPC();
        }

        [Fact]
        public void CloseIPCReleasesTheChannel()
        {
            string szName = NewName();
            ClientMonitorComms cmc = Open(szName);
            Assert.True(cmc.SetData("left unread"));
            Assert.True(cmc.CloseIPC());
            Assert.False(cmc.SetData("after close"));

            // the last handle on the name was closed, so the unread text went with it
            ClientMonitorComms cmcNext = Open(szName);
            string szData = "";
            Assert.False(cmcNext.GetData(ref szData, 100));
            cmcNext.CloseIPC();
        }
    }
}
