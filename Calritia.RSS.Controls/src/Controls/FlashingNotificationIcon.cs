using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Calritia.RSS.Controls
{
    /// <summary>
    /// A tray icon that flashes while there is something new. NotifyIcon is sealed, so this owns
    /// one and passes its settings on.
    /// </summary>
    public class FlashingNotificationIcon : Component
    {
        /// <summary>
        /// How the icon tells that there are unread articles.
        /// </summary>
        public enum FLASH_MODE
        {
            /// <summary>
            /// The icon stays as it is.
            /// </summary>
            None,
            /// <summary>
            /// The icon blinks while FlashNumber is above 0.
            /// </summary>
            Environment
        }

        private FLASH_MODE _flashMode = FLASH_MODE.None;
        private int _flashNumber = 0;
        private Icon _icon;
        private IContainer components;
        private NotifyIcon notifyIcon;
        private Timer flashTimer;

        public FlashingNotificationIcon(IContainer container)
        {
            container.Add(this);
            InitializeComponent();
        }

        public ToolTipIcon BalloonTipIcon
        {
            get { return notifyIcon.BalloonTipIcon; }
            set { notifyIcon.BalloonTipIcon = value; }
        }

        public ContextMenu ContextMenu
        {
            get { return notifyIcon.ContextMenu; }
            set { notifyIcon.ContextMenu = value; }
        }

        public ContextMenuStrip ContextMenuStrip
        {
            get { return notifyIcon.ContextMenuStrip; }
            set { notifyIcon.ContextMenuStrip = value; }
        }

        /// <summary>
        /// The icon that is shown; while blinking, the tray shows it and nothing in turn.
        /// </summary>
        public Icon Icon
        {
            get { return notifyIcon.Icon; }
            set
            {
                _icon = value;
                notifyIcon.Icon = value;
            }
        }

        public object Tag
        {
            get { return notifyIcon.Tag; }
            set { notifyIcon.Tag = value; }
        }

        /// <summary>
        /// The tooltip; the tray takes at most 63 characters, so a longer text is cut there.
        /// </summary>
        public string Text
        {
            get { return notifyIcon.Text; }
            set { notifyIcon.Text = value.Length > 63 ? value.Substring(0, 63) : value; }
        }

        public bool Visible
        {
            get { return notifyIcon.Visible; }
            set { notifyIcon.Visible = value; }
        }

        public void ShowBalloonTip(int timeout, string tipTitle, string tipText, ToolTipIcon tipIcon)
        {
            notifyIcon.BalloonTipTitle = tipTitle;
            notifyIcon.BalloonTipText = tipText;
            notifyIcon.BalloonTipIcon = tipIcon;
            notifyIcon.ShowBalloonTip(timeout);
        }

        public FLASH_MODE FlashMode
        {
            get { return _flashMode; }
            set
            {
                _flashMode = value;
                UpdateFlashing();
            }
        }

        /// <summary>
        /// The number of unread articles.
        /// </summary>
        public int FlashNumber
        {
            get { return _flashNumber; }
            set
            {
                _flashNumber = value;
                UpdateFlashing();
            }
        }

        private void UpdateFlashing()
        {
            flashTimer.Enabled = _flashMode == FLASH_MODE.Environment && _flashNumber > 0;
            if (!flashTimer.Enabled)
                notifyIcon.Icon = _icon;
        }

        private void flashTimer_Tick(object sender, EventArgs e)
        {
            notifyIcon.Icon = notifyIcon.Icon == null ? _icon : null;
        }

        protected override void Dispose(bool disposing)
        {
            // Under Mono a NotifyIcon disposed while it is visible is left half removed, and the
            // program cannot end; so the icon is hidden first.
            if (disposing)
                notifyIcon.Visible = false;
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.flashTimer = new System.Windows.Forms.Timer(this.components);
            // 
            // flashTimer
            // 
            this.flashTimer.Interval = 500;
            this.flashTimer.Tick += new System.EventHandler(this.flashTimer_Tick);
        }
        #endregion
    }
}
