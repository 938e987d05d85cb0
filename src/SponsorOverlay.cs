using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace SpareDesktopAgent
{
    /// <summary>
    /// The sponsor card. The style picks size, border and place; the controls are the same for all.
    /// </summary>
    internal sealed class SponsorOverlay : Form
    {
        readonly string style;
        readonly Action onAction;
        readonly string url;
        readonly Stopwatch visibleClock = new Stopwatch();

        internal SponsorOverlay(string platform, string style, Action onAction, SponsorCreative creative)
        {
            this.style = style;
            this.onAction = onAction;
            url = creative.Url;
            Text = creative.Brand;
            StartPosition = FormStartPosition.Manual;
            Padding = new Padding(8);
            Button cta = new Button { Text = creative.Cta, AutoSize = true };
            cta.Click += OnCtaClick;
            Button close = new Button { Text = Localizer.Close, AutoSize = true };
            close.Click += delegate { Close(); };
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.AddRange(new Control[] { close, cta });
            // Docking runs from the last control added to the first, so the top rows come last.
            Controls.AddRange(new Control[]
            {
                new Label { Text = creative.Body, Dock = DockStyle.Fill },
                buttons,
                new Label { Text = creative.Title, Dock = DockStyle.Top, Height = 28, Font = new Font(Font, FontStyle.Bold) },
                new Label { Text = creative.Brand + " · " + Localizer.Sponsored, Dock = DockStyle.Top },
                new Label { Text = Localizer.Caption(platform), Dock = DockStyle.Top }
            });
            FormClosing += OnClosing;
        }

        internal bool IsDismissed { get; private set; }

        internal string CloseReason { get; private set; }

        internal bool IsPresentationVisible => !IsDismissed && Visible && WindowState != FormWindowState.Minimized;

        internal long VisibleMilliseconds => visibleClock.ElapsedMilliseconds;

        /// <summary>
        /// Shows the card topmost on the target window's screen; IntPtr.Zero is the primary one.
        /// </summary>
        internal void ShowForTarget(IntPtr target)
        {
            Rectangle area = Screen.FromHandle(target).WorkingArea;
            FormBorderStyle = FormBorderStyle.None;
            switch (style)
            {
                case "notification":
                    Bounds = new Rectangle(area.Right - 380, area.Bottom - 200, 360, 180);
                    break;
                case "menuBar":
                    Bounds = new Rectangle(area.Left, area.Top, area.Width, 130);
                    break;
                case "inline":
                    Bounds = new Rectangle(area.Left + (area.Width - 480) / 2, area.Bottom - 200, 480, 180);
                    break;
                case "browser":
                    FormBorderStyle = FormBorderStyle.Sizable;
                    Bounds = new Rectangle(area.Left + (area.Width - 800) / 2, area.Top + (area.Height - 600) / 2, 800, 600);
                    break;
                default:
                    FormBorderStyle = FormBorderStyle.FixedSingle;
                    Bounds = new Rectangle(area.Right - 400, area.Bottom - 240, 380, 220);
                    break;
            }
            TopMost = true;
            Show();
            Track();
        }

        /// <summary>
        /// Once a second: brings the visible time up to date and, with true, keeps the card on top.
        /// </summary>
        internal void Pulse(bool keepOnTop)
        {
            Track();
            if (keepOnTop) TopMost = true;
        }

        internal void CloseForAgent(string reason)
        {
            CloseReason = reason;
            IsDismissed = true;
            Close();
        }

        void Track()
        {
            if (IsPresentationVisible) visibleClock.Start();
            else visibleClock.Stop();
        }

        void OnCtaClick(object sender, EventArgs eventArgs)
        {
            // Counted before the browser is asked, so a link that fails to open keeps its count.
            onAction();
            try
            {
                Process.Start(url);
            }
            catch
            {
            }
        }

        void OnClosing(object sender, FormClosingEventArgs eventArgs)
        {
            if (!IsDismissed)
            {
                CloseReason = "user_closed";
                IsDismissed = true;
            }
            Track();
        }
    }
}
