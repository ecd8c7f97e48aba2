/*
 * Shows a clickable strip of one or more text slides parsed from a spec such as "A|url;;B|url",
 * and moves to the next slide every five seconds when there is more than one. SetSlides rebuilds
 * the list and returns to the first slide. The timer advances the shared index through Next, and
 * Apply puts the current slide and its "n / total" counter into the two labels. A click on the
 * panel or on either label opens the current slide's link, and only http or https links are kept
 * or opened.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace YunXLite
{
    /// <summary>顶部公告栏：支持多条 A|url;;B|url;;C|url 轮播。</summary>
    public sealed class AdBanner : Panel
    {
        /// <summary>
        /// Display text and an optional link; Url is empty when the spec gave no link or a non-http
        /// one.
        /// </summary>
        sealed class Slide
        {
            public string Text = "";
            public string Url = "";
            public Slide(string text, string url) { Text = text; Url = url; }
        }

        readonly List<Slide> slides = new List<Slide>();
        readonly Label textLabel;
        readonly Label counterLabel;
        readonly Timer timer;
        /// <summary>
        /// Position of the shown slide; SetSlides resets it to 0 and Next keeps it below
        /// slides.Count by wrapping.
        /// </summary>
        int index;

        public AdBanner()
        {
            Size = new Size(800, 60);
            BackColor = Color.FromArgb(26, 38, 58);
            BorderStyle = BorderStyle.FixedSingle;
            Cursor = Cursors.Hand;
            DoubleBuffered = true;

            textLabel = new Label();
            textLabel.Dock = DockStyle.Fill;
            textLabel.TextAlign = ContentAlignment.MiddleCenter;
            textLabel.Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold);
            textLabel.ForeColor = Color.White;
            textLabel.BackColor = Color.Transparent;
            textLabel.AutoEllipsis = true;
            textLabel.Cursor = Cursors.Hand;
            // The labels cover the panel, so each one needs its own click handler for the whole
            // banner to stay clickable.
            textLabel.Click += delegate { OpenCurrent(); };
            Controls.Add(textLabel);

            counterLabel = new Label();
            counterLabel.AutoSize = false;
            counterLabel.Size = new Size(52, 16);
            counterLabel.TextAlign = ContentAlignment.MiddleRight;
            counterLabel.Font = new Font("Microsoft YaHei UI", 7.5f);
            counterLabel.ForeColor = Color.FromArgb(150, 170, 195);
            counterLabel.BackColor = Color.Transparent;
            counterLabel.Cursor = Cursors.Hand;
            counterLabel.Visible = false;
            counterLabel.Click += delegate { OpenCurrent(); };
            Controls.Add(counterLabel);

            timer = new Timer();
            timer.Interval = 5000;
            timer.Tick += delegate { Next(); };
            Click += delegate { OpenCurrent(); };

            SetSlides(null);
        }

        public void SetSlides(string spec)
        {
            slides.Clear();
            if (!String.IsNullOrEmpty(spec))
            {
                string[] parts = spec.Split(new string[] { ";;" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string part in parts)
                {
                    string text = part;
                    string url = "";
                    int bar = part.IndexOf('|');
                    if (bar >= 0)
                    {
                        text = part.Substring(0, bar);
                        url = part.Substring(bar + 1).Trim();
                    }
                    text = text.Trim();
                    if (text.Length == 0) continue;
                    slides.Add(new Slide(text, IsHttpUrl(url) ? url : ""));
                }
            }
            // Falls back to one built-in slide, so slides is never empty after SetSlides.
            if (slides.Count == 0)
                slides.Add(new Slide("离线GM网游仓库：www.gm-depot.example", "https://www.gm-depot.example"));

            index = 0;
            Apply();
            // A single slide never rotates, and Apply keeps its counter hidden.
            timer.Enabled = slides.Count > 1;
        }

        void Next()
        {
            if (slides.Count <= 1) return;
            index = (index + 1) % slides.Count;
            Apply();
        }

        void Apply()
        {
            if (slides.Count == 0) return;
            textLabel.Text = slides[index].Text;
            counterLabel.Visible = slides.Count > 1;
            counterLabel.Text = (index + 1) + " / " + slides.Count;
            // Keeps the counter 8 px from the right and 6 px from the bottom; at the default
            // 800×60 size it lands at (740, 38).
            counterLabel.Location = new Point(
                Width - counterLabel.Width - 8,
                Height - counterLabel.Height - 6);
            // Controls added later sit below earlier ones, so without this the fill-docked text
            // label would cover the counter.
            counterLabel.BringToFront();
        }

        void OpenCurrent()
        {
            if (slides.Count == 0) return;
            string link = slides[index].Url;
            // Checks the scheme again, so only http and https links ever reach Process.Start.
            if (!IsHttpUrl(link)) return;
            try
            {
                Process.Start(link);
            }
            catch (Exception ex)
            {
                // A failed launch is shown with the link in an information box and does not
                // propagate out of the click handler.
                MessageBox.Show("打开广告链接失败：" + ex.Message + "\r\n" + link, "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        static bool IsHttpUrl(string url)
        {
            return !String.IsNullOrEmpty(url)
                && (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // OnResize already fires when the constructor sets Size, before counterLabel has been
            // assigned.
            if (counterLabel != null)
            {
                counterLabel.Location = new Point(
                    Width - counterLabel.Width - 8,
                    Height - counterLabel.Height - 6);
            }
        }
    }
}
