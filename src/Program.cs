/*
 * Runs a sponsor overlay as its own process, configured by environment variables, and reports its
 * status through a JSON state file. Main builds and shows the overlay, writes an initial state,
 * then starts a one-second timer. On each tick the overlay is closed for a stop file, a 20-minute
 * limit or no running Spare process, and otherwise pulsed, and then the state file is rewritten.
 * Once the overlay is dismissed, the timer stops and the message loop ends, after which Main
 * disposes the timer and overlay. The overlay's action callback raises the click counter that the
 * state writer reports.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Collections.Generic;

namespace SpareDesktopAgent
{
    static class Program
    {
        static SponsorOverlay overlay;
        static System.Windows.Forms.Timer timer;
        /// <summary>
        /// Baseline for both the 20-minute cap and the active seconds reported in the state file.
        /// </summary>
        static readonly DateTime StartedAt = DateTime.UtcNow;
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        static string stateFile;
        static string stopFile;
        static string style;
        static string sessionId;
        static string turnId;
        static int actionCount;

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Localizer.SetLanguage(Environment.GetEnvironmentVariable("SPARE_LANGUAGE") ?? "system");
            stateFile = Environment.GetEnvironmentVariable("SPARE_AD_STATE_FILE") ?? string.Empty;
            stopFile = Environment.GetEnvironmentVariable("SPARE_AD_STOP_FILE") ?? string.Empty;
            // Missing or unrecognised styles fall back to "miniWindow".
            style = NormalizeStyle(Environment.GetEnvironmentVariable("SPARE_AD_STYLE"));
            sessionId = Environment.GetEnvironmentVariable("SPARE_SESSION_ID") ?? "unknown";
            turnId = Environment.GetEnvironmentVariable("SPARE_TURN_ID") ?? "unknown";
            string platform = Environment.GetEnvironmentVariable("SPARE_AD_PLATFORM") ?? "Codex";
            SponsorCreative creative = new SponsorCreative
            {
                Brand = "SPARE",
                Title = Environment.GetEnvironmentVariable("SPARE_AD_TITLE") ?? "AI 在思考，你的等待也有价值",
                Body = Environment.GetEnvironmentVariable("SPARE_AD_BODY") ?? "发现适合 AI 创作者的工具、灵感和限时体验。",
                Cta = "了解更多",
                Url = Environment.GetEnvironmentVariable("SPARE_AD_URL") ?? "https://sponsor.example/"
            };
            overlay = new SponsorOverlay(platform, style, delegate { actionCount++; }, creative);
            overlay.ShowForTarget(IntPtr.Zero);
            // Writing once before the first tick lets a reader see the state file within the first
            // second.
            WriteState(overlay.IsPresentationVisible, false, string.Empty);
            timer = new System.Windows.Forms.Timer();
            timer.Interval = 1000;
            timer.Tick += OnTick;
            timer.Start();
            // No main form is passed, so the loop keeps running until OnTick calls ExitThread,
            // even if the overlay window goes away.
            Application.Run();
            timer.Stop();
            timer.Dispose();
            overlay.Dispose();
        }

        static void OnTick(object sender, EventArgs eventArgs)
        {
            // The checks are ordered: a stop file outranks the time limit, which outranks the
            // process check, so only one close reason applies per tick.
            if (!string.IsNullOrEmpty(stopFile) && File.Exists(stopFile))
            {
                string reason = "generation_complete";
                try
                {
                    // The file's trimmed text becomes the close reason; an empty or unreadable
                    // file keeps "generation_complete".
                    string raw = File.ReadAllText(stopFile).Trim();
                    if (!string.IsNullOrEmpty(raw)) reason = raw;
                }
                catch
                {
                }
                overlay.CloseForAgent(reason);
            }
            else if (DateTime.UtcNow - StartedAt >= TimeSpan.FromMinutes(20))
            {
                overlay.CloseForAgent("max_duration");
            }
            else if (!SpareApplicationRunning())
            {
                overlay.CloseForAgent("spare_app_closed");
            }
            else
            {
                overlay.Pulse(true);
            }
            // Closes made here by the agent report dismissed as false; only the "user_closed"
            // reason counts as a user dismissal.
            bool userClosed = overlay.IsDismissed && overlay.CloseReason == "user_closed";
            WriteState(overlay.IsPresentationVisible, userClosed, overlay.CloseReason);
            if (overlay.IsDismissed)
            {
                // Stopping the timer first keeps later ticks from running against a dismissed
                // overlay.
                timer.Stop();
                Application.ExitThread();
            }
        }

        static bool SpareApplicationRunning()
        {
            // Any one of these names being found counts as running; a lookup that throws is
            // treated as not found for that name.
            string[] names = { "SpareDesktopAgent", "Spare.Windows.Client", "Spare" };
            foreach (string name in names)
            {
                try
                {
                    if (Process.GetProcessesByName(name).Length > 0) return true;
                }
                catch
                {
                }
            }
            return false;
        }

        static void WriteState(bool visible, bool dismissed, string reason)
        {
            // An empty path turns state reporting off entirely.
            if (string.IsNullOrEmpty(stateFile)) return;
            try
            {
                string directory = Path.GetDirectoryName(stateFile);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                // Hidden time is active time minus visible time, clamped at zero: 90 s active with
                // 60 s visible reports 30 hidden seconds.
                double activeSeconds = Math.Max(0.0, (DateTime.UtcNow - StartedAt).TotalSeconds);
                double visibleSeconds = Math.Max(0.0, overlay.VisibleMilliseconds / 1000.0);
                var value = new Dictionary<string, object>
                {
                    { "version", 3 },
                    { "style", style },
                    { "session_id", sessionId },
                    { "turn_id", turnId },
                    { "heartbeat_at", DateTime.UtcNow.ToString("o") },
                    { "visible", visible },
                    { "minimized", overlay.WindowState == FormWindowState.Minimized },
                    { "dismissed", dismissed },
                    { "visible_seconds", visibleSeconds },
                    { "hidden_seconds", Math.Max(0.0, activeSeconds - visibleSeconds) },
                    { "cta_click_count", actionCount }
                };
                // close_reason is left out while the overlay is open, so its absence means no
                // close has happened yet.
                if (!string.IsNullOrEmpty(reason)) value["close_reason"] = reason;
                // The JSON goes to a sibling .tmp file first, so a failed write leaves the
                // previous state file intact; any exception is swallowed so reporting never stops
                // the ticks.
                string temp = stateFile + ".tmp";
                File.WriteAllText(temp, Json.Serialize(value), new UTF8Encoding(false));
                File.Copy(temp, stateFile, true);
                File.Delete(temp);
            }
            catch
            {
            }
        }

        static string NormalizeStyle(string value)
        {
            // The comparison is case-sensitive, so "MenuBar" or null both become "miniWindow".
            return value == "notification" || value == "menuBar" || value == "inline" || value == "miniWindow" || value == "browser" ? value : "miniWindow";
        }
    }
}
