using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpareDesktopAgent.Tests
{
    public class ExeTests
    {
        static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        Process StartOverlay(string style)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "SpareSponsorOverlay.exe") + "\"") { UseShellExecute = false };
            info.EnvironmentVariables["SPARE_AD_STATE_FILE"] = Path.Combine(folder, "state", "state.json");
            info.EnvironmentVariables["SPARE_AD_STOP_FILE"] = Path.Combine(folder, "stop");
            info.EnvironmentVariables["SPARE_AD_STYLE"] = style;
            info.EnvironmentVariables["SPARE_SESSION_ID"] = "session-1";
            info.EnvironmentVariables["SPARE_TURN_ID"] = "turn-1";
            return Process.Start(info);
        }

        Dictionary<string, object> ReadState()
        {
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(folder, "state", "state.json")));
                }
                catch (IOException)
                {
                    Thread.Sleep(200);
                }
            }
            throw new TimeoutException();
        }

        Dictionary<string, object> StopAndRead(Process overlay, string reason)
        {
            File.WriteAllText(Path.Combine(folder, "stop"), reason);
            Assert.True(overlay.WaitForExit(15000));
            return ReadState();
        }

        [Fact]
        public void ShowsTheCardWritesStateAndClosesOnTheStopFile()
        {
            using (Process client = Process.Start(Path.Combine(Dir, "Spare")))
            {
                Process overlay = StartOverlay("notification");
                Dictionary<string, object> state = ReadState();
                Assert.Equal(3, state["version"]);
                Assert.Equal(true, state["visible"]);
                Assert.Equal("notification", state["style"]);
                Assert.Equal("session-1", state["session_id"]);
                Assert.Equal("turn-1", state["turn_id"]);
                state = StopAndRead(overlay, " turn_finished \n");
                client.Kill();
                Assert.Equal("turn_finished", state["close_reason"]);
                Assert.Equal(false, state["dismissed"]);
            }
        }
    }
}
