/*
 * Shows the stored FeedTray settings in editable controls and writes them back. The constructor
 * copies each setting into its control, and the OK click copies each control back and persists
 * them with Save. Cancel closes the dialog without writing anything.
 */
using System;
using System.Windows.Forms;

namespace FeedTray
{
    /// <summary>
    /// The Options dialog. OK saves the settings it shows; Cancel leaves them as they were.
    /// </summary>
    public class FeedTrayOptionsForm : Form
    {
        private Label label1;
        private Label label2;
        private Label label3;
        private Label label4;
        private TextBox customerEmail;
        private NumericUpDown refreshTime;
        private NumericUpDown imageSize;
        private ComboBox notificationMode;
        private Button ok;
        private Button cancel;

        public FeedTrayOptionsForm()
        {
            InitializeComponent();
            // The names must be added before SelectedIndex is set below, or the index is out of
            // range for the empty list. The saved mode is therefore a position in this list of
            // enum names.
            notificationMode.Items.AddRange(Enum.GetNames(typeof(FeedTrayNotificationMode)));
            customerEmail.Text = Properties.Settings.Default.CustomerEmail;
            // A stored value outside the control's range (0 to 1440 here, 8 to 64 for imageSize)
            // makes setting Value throw.
            refreshTime.Value = Properties.Settings.Default.RefreshTime;
            imageSize.Value = Properties.Settings.Default.ImageSize;
            notificationMode.SelectedIndex = Properties.Settings.Default.NotificationMode;
        }

        private void ok_Click(object sender, EventArgs e)
        {
            Properties.Settings.Default.CustomerEmail = customerEmail.Text;
            Properties.Settings.Default.RefreshTime = (int)refreshTime.Value;
            Properties.Settings.Default.ImageSize = (int)imageSize.Value;
            Properties.Settings.Default.NotificationMode = notificationMode.SelectedIndex;
            Properties.Settings.Default.Save();
        }

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.customerEmail = new System.Windows.Forms.TextBox();
            this.refreshTime = new System.Windows.Forms.NumericUpDown();
            this.imageSize = new System.Windows.Forms.NumericUpDown();
            this.notificationMode = new System.Windows.Forms.ComboBox();
            this.ok = new System.Windows.Forms.Button();
            this.cancel = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.refreshTime)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.imageSize)).BeginInit();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 15);
            this.label1.Name = "label1";
            this.label1.Text = "Registration email:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 41);
            this.label2.Name = "label2";
            this.label2.Text = "Refresh every (minutes, 0 for never):";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 67);
            this.label3.Name = "label3";
            this.label3.Text = "Menu image size (pixels):";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(12, 93);
            this.label4.Name = "label4";
            this.label4.Text = "Notify of new articles by:";
            // 
            // customerEmail
            // 
            this.customerEmail.Location = new System.Drawing.Point(230, 12);
            this.customerEmail.Name = "customerEmail";
            this.customerEmail.Size = new System.Drawing.Size(200, 20);
            this.customerEmail.TabIndex = 0;
            // 
            // refreshTime
            // 
            this.refreshTime.Location = new System.Drawing.Point(230, 39);
            this.refreshTime.Maximum = new decimal(new int[] { 1440, 0, 0, 0 });
            this.refreshTime.Name = "refreshTime";
            this.refreshTime.Size = new System.Drawing.Size(80, 20);
            this.refreshTime.TabIndex = 1;
            // 
            // imageSize
            // 
            this.imageSize.Location = new System.Drawing.Point(230, 65);
            this.imageSize.Maximum = new decimal(new int[] { 64, 0, 0, 0 });
            this.imageSize.Minimum = new decimal(new int[] { 8, 0, 0, 0 });
            this.imageSize.Name = "imageSize";
            this.imageSize.Size = new System.Drawing.Size(80, 20);
            this.imageSize.TabIndex = 2;
            this.imageSize.Value = new decimal(new int[] { 16, 0, 0, 0 });
            // 
            // notificationMode
            // 
            this.notificationMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.notificationMode.Location = new System.Drawing.Point(230, 90);
            this.notificationMode.Name = "notificationMode";
            this.notificationMode.Size = new System.Drawing.Size(120, 21);
            this.notificationMode.TabIndex = 3;
            // 
            // ok
            // 
            this.ok.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.ok.Location = new System.Drawing.Point(274, 126);
            this.ok.Name = "ok";
            this.ok.Size = new System.Drawing.Size(75, 23);
            this.ok.TabIndex = 4;
            this.ok.Text = "OK";
            this.ok.Click += new System.EventHandler(this.ok_Click);
            // 
            // cancel
            // 
            this.cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancel.Location = new System.Drawing.Point(355, 126);
            this.cancel.Name = "cancel";
            this.cancel.Size = new System.Drawing.Size(75, 23);
            this.cancel.TabIndex = 5;
            this.cancel.Text = "Cancel";
            // 
            // FeedTrayOptionsForm
            // 
            this.AcceptButton = this.ok;
            this.CancelButton = this.cancel;
            this.ClientSize = new System.Drawing.Size(442, 161);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.customerEmail);
            this.Controls.Add(this.refreshTime);
            this.Controls.Add(this.imageSize);
            this.Controls.Add(this.notificationMode);
            this.Controls.Add(this.ok);
            this.Controls.Add(this.cancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FeedTrayOptionsForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "FeedTray Options";
            ((System.ComponentModel.ISupportInitialize)(this.refreshTime)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.imageSize)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
