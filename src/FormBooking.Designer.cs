namespace quickBooker
{
    partial class FormBooking
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormBooking));
            this.imageListTeacher = new System.Windows.Forms.ImageList(this.components);
            this.pictureBoxAd = new System.Windows.Forms.PictureBox();
            this.webBrowserMain = new System.Windows.Forms.WebBrowser();
            this.buttonDebug = new System.Windows.Forms.Button();
            this.buttonComBrowser = new System.Windows.Forms.Button();
            this.notifyIconQb = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStripQb = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.ToolStripMenuItemShow = new System.Windows.Forms.ToolStripMenuItem();
            this.ToolStripMenuItemClose = new System.Windows.Forms.ToolStripMenuItem();
            this.panel1 = new System.Windows.Forms.Panel();
            this.label1 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxAd)).BeginInit();
            this.contextMenuStripQb.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // imageListTeacher
            // 
            this.imageListTeacher.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListTeacher.ImageStream")));
            this.imageListTeacher.TransparentColor = System.Drawing.Color.Transparent;
            this.imageListTeacher.Images.SetKeyName(0, "Zendy");
            this.imageListTeacher.Images.SetKeyName(1, "Wel");
            this.imageListTeacher.Images.SetKeyName(2, "Gorg");
            // 
            // pictureBoxAd
            // 
            this.pictureBoxAd.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pictureBoxAd.Location = new System.Drawing.Point(0, 558);
            this.pictureBoxAd.Name = "pictureBoxAd";
            this.pictureBoxAd.Size = new System.Drawing.Size(464, 43);
            this.pictureBoxAd.TabIndex = 5;
            this.pictureBoxAd.TabStop = false;
            this.pictureBoxAd.Click += new System.EventHandler(this.pictureBoxAd_Click);
            // 
            // webBrowserMain
            // 
            this.webBrowserMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webBrowserMain.IsWebBrowserContextMenuEnabled = false;
            this.webBrowserMain.Location = new System.Drawing.Point(0, 0);
            this.webBrowserMain.MinimumSize = new System.Drawing.Size(20, 20);
            this.webBrowserMain.Name = "webBrowserMain";
            this.webBrowserMain.Size = new System.Drawing.Size(464, 601);
            this.webBrowserMain.TabIndex = 6;
            this.webBrowserMain.PreviewKeyDown += new System.Windows.Forms.PreviewKeyDownEventHandler(this.webBrowserMain_PreviewKeyDown);
            // 
            // buttonDebug
            // 
            this.buttonDebug.Location = new System.Drawing.Point(275, 6);
            this.buttonDebug.Name = "buttonDebug";
            this.buttonDebug.Size = new System.Drawing.Size(75, 23);
            this.buttonDebug.TabIndex = 7;
            this.buttonDebug.Text = "test";
            this.buttonDebug.UseVisualStyleBackColor = true;
            this.buttonDebug.Visible = false;
            this.buttonDebug.Click += new System.EventHandler(this.buttonDebug_Click);
            // 
            // buttonComBrowser
            // 
            this.buttonComBrowser.Location = new System.Drawing.Point(356, 6);
            this.buttonComBrowser.Name = "buttonComBrowser";
            this.buttonComBrowser.Size = new System.Drawing.Size(75, 23);
            this.buttonComBrowser.TabIndex = 8;
            this.buttonComBrowser.Text = "Backend";
            this.buttonComBrowser.UseVisualStyleBackColor = true;
            this.buttonComBrowser.Visible = false;
            this.buttonComBrowser.Click += new System.EventHandler(this.buttonComBrowser_Click);
            // 
            // notifyIconQb
            // 
            this.notifyIconQb.ContextMenuStrip = this.contextMenuStripQb;
            this.notifyIconQb.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIconQb.Icon")));
            this.notifyIconQb.Text = "DEBooker";
            this.notifyIconQb.Visible = true;
            this.notifyIconQb.Click += new System.EventHandler(this.notifyIconQb_Click);
            // 
            // contextMenuStripQb
            // 
            this.contextMenuStripQb.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ToolStripMenuItemShow,
            this.ToolStripMenuItemClose});
            this.contextMenuStripQb.Name = "contextMenuStripQb";
            this.contextMenuStripQb.Size = new System.Drawing.Size(159, 48);
            // 
            // ToolStripMenuItemShow
            // 
            this.ToolStripMenuItemShow.Name = "ToolStripMenuItemShow";
            this.ToolStripMenuItemShow.Size = new System.Drawing.Size(158, 22);
            this.ToolStripMenuItemShow.Text = "DEBookerを表示";
            this.ToolStripMenuItemShow.Click += new System.EventHandler(this.ToolStripMenuItemShow_Click);
            // 
            // ToolStripMenuItemClose
            // 
            this.ToolStripMenuItemClose.Name = "ToolStripMenuItemClose";
            this.ToolStripMenuItemClose.Size = new System.Drawing.Size(158, 22);
            this.ToolStripMenuItemClose.Text = "終了";
            this.ToolStripMenuItemClose.Click += new System.EventHandler(this.ToolStripMenuItemClose_Click);
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(80)))), ((int)(((byte)(192)))), ((int)(((byte)(240)))));
            this.panel1.Controls.Add(this.label1);
            this.panel1.Controls.Add(this.buttonComBrowser);
            this.panel1.Controls.Add(this.buttonDebug);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(464, 32);
            this.panel1.TabIndex = 9;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("メイリオ", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.label1.Location = new System.Drawing.Point(12, 6);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(88, 23);
            this.label1.TabIndex = 10;
            this.label1.Text = "DEBooker";
            // 
            // FormBooking
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(464, 601);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.pictureBoxAd);
            this.Controls.Add(this.webBrowserMain);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "FormBooking";
            this.Text = "DEBooker";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormBooking_FormClosing);
            this.Load += new System.EventHandler(this.FormBooking_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxAd)).EndInit();
            this.contextMenuStripQb.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.ImageList imageListTeacher;
        private System.Windows.Forms.PictureBox pictureBoxAd;
        private System.Windows.Forms.WebBrowser webBrowserMain;
        private System.Windows.Forms.Button buttonDebug;
        private System.Windows.Forms.Button buttonComBrowser;
        private System.Windows.Forms.NotifyIcon notifyIconQb;
        private System.Windows.Forms.ContextMenuStrip contextMenuStripQb;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemShow;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemClose;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label label1;
    }
}
