/*
 * Builds a fixed-size, centred, dark startup window with a title, a status line and a progress
 * bar, and lets other threads update or close it. Status and Finish queue their work onto the
 * window's UI thread with BeginInvoke. Because of this they need a created handle, and both
 * silently drop any call made before it exists or after the window has closed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RivenLauncher
{
    // Окно загрузки с текстом состояния и индикатором прогресса.
    internal sealed class LoadForm : Form
    {
        private readonly Label status;
        private readonly ProgressBar bar;

        public LoadForm()
        {
            Text = "Riven Tool";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // Dpi scaling enlarges the fixed pixel bounds below on high-DPI screens.
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(420, 140);
            BackColor = Color.FromArgb(22, 23, 27);
            Label title = new Label
            {
                Text = "Riven Tool",
                ForeColor = Color.FromArgb(242, 239, 230),
                AutoSize = false,
                Font = new Font("Segoe UI Semibold", 15),
                TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(0, 16, 420, 32)
            };
            status = new Label
            {
                Text = "Подготовка…",
                ForeColor = Color.FromArgb(185, 180, 168),
                AutoSize = false,
                Font = new Font("Segoe UI", 10),
                TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(0, 52, 420, 24)
            };
            // Maximum 1000 lets Status map a fraction to per-mille steps, so frac 0.25 becomes
            // Value 250.
            bar = new ProgressBar
            {
                Bounds = new Rectangle(30, 92, 360, 14),
                Maximum = 1000,
                Style = ProgressBarStyle.Continuous
            };
            Controls.Add(title);
            Controls.Add(status);
            Controls.Add(bar);
        }

        public void Status(string text, double frac)
        {
            if (!IsHandleCreated) return;
            BeginInvoke(new Action(() =>
            {
                status.Text = text;
                // Any fraction outside the open range (0, 1), including exactly 0 and 1, switches
                // the bar to an endless marquee instead of a fixed fill.
                if (frac <= 0 || frac >= 1)
                {
                    bar.Style = ProgressBarStyle.Marquee;
                    bar.MarqueeAnimationSpeed = 20;
                }
                else
                {
                    bar.Style = ProgressBarStyle.Continuous;
                    // The clamp keeps Value within 0–1000; frac 0.9999 truncates to 999.
                    bar.Value = Math.Max(0, Math.Min(bar.Maximum, (int)(frac * bar.Maximum)));
                }
            }));
        }

        /// <summary>
        /// Like Status, it is queued on the UI thread, so the loading thread can call it.
        /// </summary>
        public void Finish()
        {
            if (!IsHandleCreated) return;
            try { BeginInvoke(new Action(() => Close())); }
            catch (InvalidOperationException) { } // the user closed the window meanwhile
        }
    }
}
