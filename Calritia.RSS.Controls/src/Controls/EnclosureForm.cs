/*
 * Collects an enclosure's web folder, file name, MIME type and size in public text boxes, which
 * the caller reads after OK closes the dialog. When built from an enclosure, the form splits the
 * address at its last '/'.
 */
using System;
using System.Windows.Forms;

namespace Calritia.RSS.Controls
{
    /// <summary>
    /// Asks for the details of an enclosure. Its address is WebPath.Text + Filename.Text, so
    /// WebPath ends with '/'.
    /// </summary>
    public class EnclosureForm : Form
    {
        public TextBox WebPath;
        public TextBox Filename;
        public TextBox MimeType;
        public TextBox Sizebytes;
        private Label label1;
        private Label label2;
        private Label label3;
        private Label label4;
        private Button ok;
        private Button cancel;

        public EnclosureForm()
        {
            InitializeComponent();
        }

        public EnclosureForm(INewsEnclosure enclosure)
            : this()
        {
            string url = enclosure.URL.ToString();
            // For "a/b/c.mp3" the last '/' is at 3, giving "a/b/" and "c.mp3". With no '/', it is
            // -1, so WebPath is empty and Filename gets the whole address.
            int lastSlash = url.LastIndexOf('/');
            WebPath.Text = url.Substring(0, lastSlash + 1);
            Filename.Text = url.Substring(lastSlash + 1);
            MimeType.Text = enclosure.MediaType;
            Sizebytes.Text = enclosure.Size.ToString();
        }

        #region Auto-generated WinForm code
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.WebPath = new System.Windows.Forms.TextBox();
            this.Filename = new System.Windows.Forms.TextBox();
            this.MimeType = new System.Windows.Forms.TextBox();
            this.Sizebytes = new System.Windows.Forms.TextBox();
            this.ok = new System.Windows.Forms.Button();
            this.cancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 15);
            this.label1.Text = "Web folder:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 41);
            this.label2.Text = "File name:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 67);
            this.label3.Text = "MIME type:";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(12, 93);
            this.label4.Text = "Size (bytes):";
            // 
            // WebPath
            // 
            this.WebPath.Location = new System.Drawing.Point(90, 12);
            this.WebPath.Name = "WebPath";
            this.WebPath.Size = new System.Drawing.Size(250, 20);
            this.WebPath.TabIndex = 0;
            this.WebPath.Text = "http://";
            // 
            // Filename
            // 
            this.Filename.Location = new System.Drawing.Point(90, 38);
            this.Filename.Name = "Filename";
            this.Filename.Size = new System.Drawing.Size(250, 20);
            this.Filename.TabIndex = 1;
            // 
            // MimeType
            // 
            this.MimeType.Location = new System.Drawing.Point(90, 64);
            this.MimeType.Name = "MimeType";
            this.MimeType.Size = new System.Drawing.Size(250, 20);
            this.MimeType.TabIndex = 2;
            // 
            // Sizebytes
            // 
            this.Sizebytes.Location = new System.Drawing.Point(90, 90);
            this.Sizebytes.Name = "Sizebytes";
            this.Sizebytes.Size = new System.Drawing.Size(100, 20);
            this.Sizebytes.TabIndex = 3;
            this.Sizebytes.Text = "0";
            // 
            // ok
            // 
            this.ok.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.ok.Location = new System.Drawing.Point(184, 122);
            this.ok.Name = "ok";
            this.ok.Size = new System.Drawing.Size(75, 23);
            this.ok.TabIndex = 4;
            this.ok.Text = "OK";
            // 
            // cancel
            // 
            this.cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancel.Location = new System.Drawing.Point(265, 122);
            this.cancel.Name = "cancel";
            this.cancel.Size = new System.Drawing.Size(75, 23);
            this.cancel.TabIndex = 5;
            this.cancel.Text = "Cancel";
            // 
            // EnclosureForm
            // 
            this.AcceptButton = this.ok;
            this.CancelButton = this.cancel;
            this.ClientSize = new System.Drawing.Size(352, 157);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.WebPath);
            this.Controls.Add(this.Filename);
            this.Controls.Add(this.MimeType);
            this.Controls.Add(this.Sizebytes);
            this.Controls.Add(this.ok);
            this.Controls.Add(this.cancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "EnclosureForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Enclosed Media";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
