/*
 * Checks the overlay three ways: as a separate program under mono, driven through environment
 * variables, a state file and a stop file; as an in-process SponsorOverlay form driven by clicks,
 * closes and minimising; and through LanguagePolicy directly. Tests run one at a time, and
 * OverlayWordsFollowTheResolvedLanguage leaves Localizer's static language set to French for any
 * later test that reads Localizer.Close.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpareDesktopAgent.Tests
{
    public class ExeTests
    {
        static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own temp folder
        /// name.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        Process StartOverlay(string style)
        {
            // The path is quoted so a folder with spaces stays one argument, and UseShellExecute
            // must be false for the environment variables below to reach the child.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "SpareSponsorOverlay.exe") + "\"") { UseShellExecute = false };
            var env = info.EnvironmentVariables;
            env["SPARE_AD_STATE_FILE"] = Path.Combine(folder, "state", "state.json");
            env["SPARE_AD_STOP_FILE"] = Path.Combine(folder, "stop");
            env["SPARE_AD_STYLE"] = style;
            env["SPARE_SESSION_ID"] = "session-1";
            env["SPARE_TURN_ID"] = "turn-1";
            return Process.Start(info);
        }

        string ReadState()
        {
            string file = Path.Combine(folder, "state", "state.json");
            // Polls at most 50 times at 200 ms, about 10 seconds; if the file still does not
            // exist, ReadAllText throws and the test fails.
            for (int i = 0; i < 50 && !File.Exists(file); i++) Thread.Sleep(200);
            return File.ReadAllText(file);
        }

        string StopAndRead(Process overlay, string reason)
        {
            // The file's text is the close reason; the tests below expect it trimmed, and expect
            // an empty file to give generation_complete.
            File.WriteAllText(Path.Combine(folder, "stop"), reason);
            Assert.True(overlay.WaitForExit(15000));
            return ReadState();
        }

        [Fact]
        public void ShowsTheCardWritesStateAndClosesOnTheStopFile()
        {
            // A running process named Spare stands for the client; without one, the overlay closes
            // with spare_app_closed, as the last test here shows.
            using (Process client = Process.Start(Path.Combine(Dir, "Spare")))
            {
                Process overlay = StartOverlay("notification");
                string state = ReadState();
                // Matches an exact prefix, so the field order and the version number are part of
                // what is checked.
                Assert.Contains("{\"version\":3,\"style\":\"notification\",\"session_id\":\"session-1\",\"turn_id\":\"turn-1\"", state);
                Assert.Contains("\"visible\":true", state);
                state = StopAndRead(overlay, " turn_finished \n");
                client.Kill();
                Assert.Contains("\"dismissed\":false", state);
                Assert.Contains("\"close_reason\":\"turn_finished\"}", state);
            }
        }

        [Fact]
        public void EmptyStopFileAndUnknownStyleFallBack()
        {
            using (Process client = Process.Start(Path.Combine(Dir, "Spare")))
            {
                // "sidebar" is not a known style, so the recorded style falls back to miniWindow.
                Process overlay = StartOverlay("sidebar");
                Assert.Contains("\"style\":\"miniWindow\"", ReadState());
                string state = StopAndRead(overlay, string.Empty);
                client.Kill();
                Assert.Contains("\"close_reason\":\"generation_complete\"", state);
            }
        }

        [Fact]
        public void ClosesWhenTheClientIsGone()
        {
            // No client process is started here, so the overlay has to end within 15 seconds by
            // itself.
            Process overlay = StartOverlay("inline");
            Assert.True(overlay.WaitForExit(15000));
            Assert.Contains("\"close_reason\":\"spare_app_closed\"", ReadState());
        }
    }

    public class OverlayTests
    {
        /// <summary>
        /// Counts calls to the overlay's action callback.
        /// </summary>
        int actions;

        SponsorOverlay Show(string style)
        {
            // With an empty Url, Process.Start throws, and OnCtaClick's empty catch absorbs the
            // exception after the count has already run.
            SponsorOverlay overlay = new SponsorOverlay("Codex", style, delegate { actions++; }, new SponsorCreative { Cta = "Go", Url = string.Empty });
            overlay.ShowForTarget(IntPtr.Zero);
            // Lets the pending window messages from Show run before the test touches the form.
            Application.DoEvents();
            return overlay;
        }

        static Button ButtonWith(Control parent, string text)
        {
            foreach (Control control in parent.Controls)
            {
                // Searches depth first, because the buttons sit inside a FlowLayoutPanel rather
                // than on the form itself; a non-button with matching text yields null and the
                // search moves on.
                Button found = control.Text == text ? control as Button : ButtonWith(control, text);
                if (found != null) return found;
            }
            return null;
        }

        [Fact]
        public void CtaCountsOnceWhenTheLinkFailsToOpen()
        {
            using (SponsorOverlay overlay = Show("notification"))
            {
                ButtonWith(overlay, "Go").PerformClick();
                Assert.Equal(1, actions);
            }
        }

        [Fact]
        public void UserAndAgentClosesKeepTheirReasons()
        {
            using (SponsorOverlay overlay = Show("miniWindow"))
            {
                ButtonWith(overlay, Localizer.Close).PerformClick();
                Assert.True(overlay.IsDismissed);
                Assert.Equal("user_closed", overlay.CloseReason);
            }
            using (SponsorOverlay overlay = Show("browser"))
            {
                // CloseReason is set before Close, so OnClosing sees IsDismissed and keeps
                // max_duration rather than user_closed.
                overlay.CloseForAgent("max_duration");
                Assert.Equal("max_duration", overlay.CloseReason);
                Assert.False(overlay.IsPresentationVisible);
            }
        }

        [Fact]
        public void MinimisedTimeIsNotVisibleTime()
        {
            using (SponsorOverlay overlay = Show("miniWindow"))
            {
                overlay.WindowState = FormWindowState.Minimized;
                // Waits up to 30 times 100 ms, about 3 seconds, for the minimise to take effect.
                for (int i = 0; i < 30 && overlay.WindowState != FormWindowState.Minimized; i++)
                {
                    Thread.Sleep(100);
                    Application.DoEvents();
                }
                // Pulse runs Track, which stops the clock while minimised, so the 300 ms sleep
                // must add nothing.
                overlay.Pulse(true);
                long visible = overlay.VisibleMilliseconds;
                Thread.Sleep(300);
                overlay.Pulse(true);
                Assert.False(overlay.IsPresentationVisible);
                Assert.Equal(visible, overlay.VisibleMilliseconds);
            }
        }

        [Fact]
        public void OverlayWordsFollowTheResolvedLanguage()
        {
            Localizer.SetLanguage(" fr ");
            using (SponsorOverlay overlay = Show("inline"))
            {
                Assert.NotNull(ButtonWith(overlay, "Fermer"));
            }
        }
    }

    public class LanguagePolicyTests
    {
        /// <summary>
        /// " fr " is trimmed to fr, but "FR" does not count, and en-US then gives en; "system" and
        /// null defer to the culture, where fr-CA gives fr and zh-TW gives zh-Hans.
        /// </summary>
        [Theory]
        [InlineData(" fr ", "en-US", "fr")]
        [InlineData("FR", "en-US", "en")]
        [InlineData("system", "fr-CA", "fr")]
        [InlineData(null, "zh-TW", "zh-Hans")]
        public void SavedCodeCountsOnlyWhenExactElseTheCulturePrefixDecides(string saved, string culture, string expected)
        {
            Assert.Equal(expected, LanguagePolicy.ResolvePreferredLanguage(saved, culture));
        }
    }
}
