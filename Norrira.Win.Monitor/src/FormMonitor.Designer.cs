namespace Norrira.Win.Monitor
{
	partial class FormMonitor
	{
		private System.ComponentModel.IContainer? components = null;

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
			components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMonitor));
			notifyIcon1 = new System.Windows.Forms.NotifyIcon(components);
			contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(components);
			toolStripMenuItemExit = new System.Windows.Forms.ToolStripMenuItem();
			toolStripMenuItemLogin = new System.Windows.Forms.ToolStripMenuItem();
			toolStripMenuItemAutostart = new System.Windows.Forms.ToolStripMenuItem();
			webView21 = new Microsoft.Web.WebView2.WinForms.WebView2();
			toolStripMenuItemReConnect = new System.Windows.Forms.ToolStripMenuItem();
			toolStripMenuItemVersion = new System.Windows.Forms.ToolStripMenuItem();
			toolStripMenuItemCheckUpdates = new System.Windows.Forms.ToolStripMenuItem();
			contextMenuStrip1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)webView21).BeginInit();
			SuspendLayout();
			// 
			// notifyIcon1
			// 
			notifyIcon1.ContextMenuStrip = contextMenuStrip1;
			notifyIcon1.Icon = (System.Drawing.Icon)resources.GetObject("notifyIcon1.Icon");
			notifyIcon1.Text = "Norrira";
			notifyIcon1.Visible = true;
			notifyIcon1.Click += notifyIcon1_Click;
			// 
			// contextMenuStrip1
			// 
			contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { toolStripMenuItemVersion, toolStripMenuItemCheckUpdates, toolStripMenuItemExit, toolStripMenuItemLogin, toolStripMenuItemReConnect, toolStripMenuItemAutostart });
			contextMenuStrip1.Name = "contextMenuStrip1";
			contextMenuStrip1.ShowCheckMargin = true;
			contextMenuStrip1.Size = new System.Drawing.Size(255, 158);
			contextMenuStrip1.Opening += contextMenuStrip1_Opening;
			// 
			// toolStripMenuItemVersion
			// 
			toolStripMenuItemVersion.Enabled = false;
			toolStripMenuItemVersion.Name = "toolStripMenuItemVersion";
			toolStripMenuItemVersion.Size = new System.Drawing.Size(254, 22);
			toolStripMenuItemVersion.Text = "Version";
			// 
			// toolStripMenuItemCheckUpdates
			// 
			toolStripMenuItemCheckUpdates.Name = "toolStripMenuItemCheckUpdates";
			toolStripMenuItemCheckUpdates.Size = new System.Drawing.Size(254, 22);
			toolStripMenuItemCheckUpdates.Text = "Nach Updates suchen";
			toolStripMenuItemCheckUpdates.Click += toolStripMenuItemCheckUpdates_Click;
			// 
			// toolStripMenuItemExit
			// 
			toolStripMenuItemExit.Name = "toolStripMenuItemExit";
			toolStripMenuItemExit.Size = new System.Drawing.Size(254, 22);
			toolStripMenuItemExit.Text = "Norrira beenden";
			toolStripMenuItemExit.Click += toolStripMenuItemExit_Click;
			// 
			// toolStripMenuItemLogin
			// 
			toolStripMenuItemLogin.Name = "toolStripMenuItemLogin";
			toolStripMenuItemLogin.Size = new System.Drawing.Size(254, 22);
			toolStripMenuItemLogin.Text = "Anmeldung";
			toolStripMenuItemLogin.Click += toolStripMenuItemLogin_Click;
			// 
			// toolStripMenuItemAutostart
			// 
			toolStripMenuItemAutostart.CheckOnClick = true;
			toolStripMenuItemAutostart.Name = "toolStripMenuItemAutostart";
			toolStripMenuItemAutostart.Size = new System.Drawing.Size(254, 22);
			toolStripMenuItemAutostart.Text = "Autostart bei der Anmeldung";
			toolStripMenuItemAutostart.CheckedChanged += toolStripMenuItemAutostart_CheckedChanged;
			// 
			// webView21
			// 
			webView21.AllowExternalDrop = true;
			webView21.CreationProperties = null;
			webView21.DefaultBackgroundColor = System.Drawing.Color.FromArgb(244, 247, 251);
			webView21.Dock = System.Windows.Forms.DockStyle.Fill;
			webView21.Location = new System.Drawing.Point(0, 0);
			webView21.Name = "webView21";
			webView21.Size = new System.Drawing.Size(1363, 677);
			webView21.TabIndex = 1;
			webView21.ZoomFactor = 1D;
			// 
			// toolStripMenuItemReConnect
			// 
			toolStripMenuItemReConnect.Name = "toolStripMenuItemReConnect";
			toolStripMenuItemReConnect.Size = new System.Drawing.Size(254, 22);
			toolStripMenuItemReConnect.Text = "Anzeige aktualisieren";
			toolStripMenuItemReConnect.Click += toolStripMenuItemReConnect_Click;
			// 
			// FormMonitor
			// 
			AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
			AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			ClientSize = new System.Drawing.Size(1363, 677);
			Controls.Add(webView21);
			Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
			MinimumSize = new System.Drawing.Size(980, 560);
			Name = "FormMonitor";
			StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			Text = "Norrira";
			FormClosing += FormMonitor_FormClosing;
			Resize += FormMonitor_Resize;
			contextMenuStrip1.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)webView21).EndInit();
			ResumeLayout(false);
		}

		private System.Windows.Forms.NotifyIcon notifyIcon1;
		private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
		private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemExit;
		private Microsoft.Web.WebView2.WinForms.WebView2 webView21;
		private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemLogin;
		private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemAutostart;
		private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemReConnect;
		private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemVersion;
		private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemCheckUpdates;
	}
}
