using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Calritia.RSS.Controls
{
    /// <summary>
    /// A small always-on-top strip along the top of the screen that scrolls the titles of each
    /// feed. SetItems may be called from any thread; the strip picks the titles up on its timer.
    /// </summary>
    public class NewsTicker : Form
    {
        private readonly Dictionary<string, List<string>> _feeds = new Dictionary<string, List<string>>();
        private int _offset = 0;
        private System.ComponentModel.IContainer components;
        private Timer scrollTimer;

        public NewsTicker()
        {
            InitializeComponent();
            Bounds = new Rectangle(Screen.PrimaryScreen.WorkingArea.Left, Screen.PrimaryScreen.WorkingArea.Top, Screen.PrimaryScreen.WorkingArea.Width, Height);
        }

        /// <summary>
        /// Replaces the titles shown for the given feed.
        /// </summary>
        public void SetItems(string feedTitle, List<string> titles)
        {
            lock (_feeds)
                _feeds[feedTitle] = titles;
        }

        private void scrollTimer_Tick(object sender, EventArgs e)
        {
            string text = "";
            lock (_feeds)
            {
                foreach (KeyValuePair<string, List<string>> feed in _feeds)
                    if (feed.Value.Count > 0)
                        text += feed.Key + ": " + string.Join(" | ", feed.Value.ToArray()) + "     ";
            }
            if (Text != text)
                Text = text;

            // The text enters at the right edge and starts again once it has left on the left.
            _offset += 2;
            if (_offset > Width + TextRenderer.MeasureText(Text, Font).Width)
                _offset = 0;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Text, Font, new Point(Width - _offset, 3), ForeColor);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        #region Auto-generated WinForm code
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.scrollTimer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // scrollTimer
            // 
            this.scrollTimer.Enabled = true;
            this.scrollTimer.Interval = 40;
            this.scrollTimer.Tick += new System.EventHandler(this.scrollTimer_Tick);
            // 
            // NewsTicker
            // 
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(600, 20);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "NewsTicker";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.TopMost = true;
            this.ResumeLayout(false);
        }
        #endregion
    }
}
