namespace BrideRen
{
    partial class Killfeed
    {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.terminal = new BrideRen.Terminal();
            this.menuStrip = new System.Windows.Forms.MenuStrip();
            this.discordMenu = new System.Windows.Forms.ToolStripMenuItem();
            this.installGuidLabel = new System.Windows.Forms.ToolStripMenuItem();
            this.installGuidBox = new System.Windows.Forms.ToolStripTextBox();
            this.webSocketMenu = new System.Windows.Forms.ToolStripMenuItem();
            this.wsStartStopItem = new System.Windows.Forms.ToolStripMenuItem();
            this.wsAutoStartItem = new System.Windows.Forms.ToolStripMenuItem();
            this.wsPortLabel = new System.Windows.Forms.ToolStripMenuItem();
            this.wsPortBox = new System.Windows.Forms.ToolStripTextBox();
            this.wsPUKillItem = new System.Windows.Forms.ToolStripMenuItem();
            this.wsPUDeathItem = new System.Windows.Forms.ToolStripMenuItem();
            this.wsAllACItem = new System.Windows.Forms.ToolStripMenuItem();
            this.wsACSummaryItem = new System.Windows.Forms.ToolStripMenuItem();
            this.wsOopsiesItem = new System.Windows.Forms.ToolStripMenuItem();
            this.replayMenu = new System.Windows.Forms.ToolStripMenuItem();
            this.replayOpenItem = new System.Windows.Forms.ToolStripMenuItem();
            this.replayIgnoreIntervalsItem = new System.Windows.Forms.ToolStripMenuItem();
            this.viewMenu = new System.Windows.Forms.ToolStripMenuItem();
            this.viewVerboseItem = new System.Windows.Forms.ToolStripMenuItem();
            this.viewTraceItem = new System.Windows.Forms.ToolStripMenuItem();
            this.viewGameLogsItem = new System.Windows.Forms.ToolStripMenuItem();
            this.viewSCWatcherItem = new System.Windows.Forms.ToolStripMenuItem();
            this.lineLimitLabel = new System.Windows.Forms.ToolStripMenuItem();
            this.lineLimitBox = new System.Windows.Forms.ToolStripTextBox();
            this.toolStrip = new System.Windows.Forms.ToolStrip();
            this.replayPlayPauseButton = new System.Windows.Forms.ToolStripButton();
            this.replayNextButton = new System.Windows.Forms.ToolStripButton();
            this.replayStopButton = new System.Windows.Forms.ToolStripButton();
            this.menuStrip.SuspendLayout();
            this.toolStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // terminal
            // 
            this.terminal.Dock = System.Windows.Forms.DockStyle.Fill;
            this.terminal.Name = "terminal";
            // 
            // menuStrip
            // 
            this.menuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.discordMenu,
            this.webSocketMenu,
            this.replayMenu,
            this.viewMenu});
            this.menuStrip.Name = "menuStrip";
            // 
            // discordMenu
            // 
            this.discordMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.installGuidLabel,
            this.installGuidBox});
            this.discordMenu.Name = "discordMenu";
            this.discordMenu.Text = "Discord";
            this.discordMenu.DropDownClosed += new System.EventHandler(this.discordMenu_DropDownClosed);
            this.installGuidLabel.Enabled = false;
            this.installGuidLabel.Text = "Install GUID (Enter applies)";
            this.installGuidBox.Name = "installGuidBox";
            this.installGuidBox.Size = new System.Drawing.Size(280, 23);
            this.installGuidBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.installGuidBox_KeyDown);
            // 
            // webSocketMenu
            // 
            this.webSocketMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.wsStartStopItem,
            this.wsAutoStartItem,
            this.wsPortLabel,
            this.wsPortBox,
            this.wsPUKillItem,
            this.wsPUDeathItem,
            this.wsAllACItem,
            this.wsACSummaryItem,
            this.wsOopsiesItem});
            this.webSocketMenu.Name = "webSocketMenu";
            this.webSocketMenu.Text = "WebSocket";
            this.webSocketMenu.DropDownClosed += new System.EventHandler(this.webSocketMenu_DropDownClosed);
            this.wsStartStopItem.Name = "wsStartStopItem";
            this.wsStartStopItem.Text = "Start/Stop";
            this.wsStartStopItem.Click += new System.EventHandler(this.wsStartStopItem_Click);
            this.wsAutoStartItem.CheckOnClick = true;
            this.wsAutoStartItem.Name = "wsAutoStartItem";
            this.wsAutoStartItem.Text = "Auto start";
            this.wsAutoStartItem.Click += new System.EventHandler(this.wsSetting_Click);
            this.wsPortLabel.Enabled = false;
            this.wsPortLabel.Text = "Port (Enter applies)";
            this.wsPortBox.Name = "wsPortBox";
            this.wsPortBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.wsPortBox_KeyDown);
            this.wsPUKillItem.CheckOnClick = true;
            this.wsPUKillItem.Name = "wsPUKillItem";
            this.wsPUKillItem.Text = "PU kills";
            this.wsPUKillItem.Click += new System.EventHandler(this.wsSetting_Click);
            this.wsPUDeathItem.CheckOnClick = true;
            this.wsPUDeathItem.Name = "wsPUDeathItem";
            this.wsPUDeathItem.Text = "PU deaths";
            this.wsPUDeathItem.Click += new System.EventHandler(this.wsSetting_Click);
            this.wsAllACItem.CheckOnClick = true;
            this.wsAllACItem.Name = "wsAllACItem";
            this.wsAllACItem.Text = "All AC";
            this.wsAllACItem.Click += new System.EventHandler(this.wsSetting_Click);
            this.wsACSummaryItem.CheckOnClick = true;
            this.wsACSummaryItem.Name = "wsACSummaryItem";
            this.wsACSummaryItem.Text = "AC summary";
            this.wsACSummaryItem.Click += new System.EventHandler(this.wsSetting_Click);
            this.wsOopsiesItem.CheckOnClick = true;
            this.wsOopsiesItem.Name = "wsOopsiesItem";
            this.wsOopsiesItem.Text = "Oopsies";
            this.wsOopsiesItem.Click += new System.EventHandler(this.wsSetting_Click);
            // 
            // replayMenu
            // 
            this.replayMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.replayOpenItem,
            this.replayIgnoreIntervalsItem});
            this.replayMenu.Name = "replayMenu";
            this.replayMenu.Text = "Replay";
            this.replayOpenItem.Name = "replayOpenItem";
            this.replayOpenItem.Text = "Open log...";
            this.replayOpenItem.Click += new System.EventHandler(this.replayOpenItem_Click);
            this.replayIgnoreIntervalsItem.CheckOnClick = true;
            this.replayIgnoreIntervalsItem.Name = "replayIgnoreIntervalsItem";
            this.replayIgnoreIntervalsItem.Text = "Ignore intervals";
            this.replayIgnoreIntervalsItem.Click += new System.EventHandler(this.replayIgnoreIntervalsItem_Click);
            // 
            // viewMenu
            // 
            this.viewMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.viewVerboseItem,
            this.viewTraceItem,
            this.viewGameLogsItem,
            this.viewSCWatcherItem,
            this.lineLimitLabel,
            this.lineLimitBox});
            this.viewMenu.Name = "viewMenu";
            this.viewMenu.Text = "View";
            this.viewVerboseItem.CheckOnClick = true;
            this.viewVerboseItem.Name = "viewVerboseItem";
            this.viewVerboseItem.Text = "Verbose";
            this.viewVerboseItem.Click += new System.EventHandler(this.viewItem_Click);
            this.viewTraceItem.CheckOnClick = true;
            this.viewTraceItem.Name = "viewTraceItem";
            this.viewTraceItem.Text = "Trace";
            this.viewTraceItem.Click += new System.EventHandler(this.viewItem_Click);
            this.viewGameLogsItem.CheckOnClick = true;
            this.viewGameLogsItem.Name = "viewGameLogsItem";
            this.viewGameLogsItem.Text = "Game logs";
            this.viewGameLogsItem.Click += new System.EventHandler(this.viewItem_Click);
            this.viewSCWatcherItem.CheckOnClick = true;
            this.viewSCWatcherItem.Name = "viewSCWatcherItem";
            this.viewSCWatcherItem.Text = "SC watcher";
            this.viewSCWatcherItem.Click += new System.EventHandler(this.viewItem_Click);
            this.lineLimitLabel.Enabled = false;
            this.lineLimitLabel.Text = "Line limit (×10,000)";
            this.lineLimitBox.Name = "lineLimitBox";
            this.lineLimitBox.Text = "0";
            this.lineLimitBox.TextChanged += new System.EventHandler(this.lineLimitBox_TextChanged);
            // 
            // toolStrip
            // 
            this.toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.replayPlayPauseButton,
            this.replayNextButton,
            this.replayStopButton});
            this.toolStrip.Name = "toolStrip";
            this.replayPlayPauseButton.Enabled = false;
            this.replayPlayPauseButton.Image = global::BrideRen.Properties.Resources.Replay_Play;
            this.replayPlayPauseButton.Name = "replayPlayPauseButton";
            this.replayPlayPauseButton.Text = "Play/Pause";
            this.replayPlayPauseButton.Click += new System.EventHandler(this.replayPlayPauseButton_Click);
            this.replayNextButton.Enabled = false;
            this.replayNextButton.Image = global::BrideRen.Properties.Resources.Replay_Next;
            this.replayNextButton.Name = "replayNextButton";
            this.replayNextButton.Text = "Next";
            this.replayNextButton.Click += new System.EventHandler(this.replayNextButton_Click);
            this.replayStopButton.Enabled = false;
            this.replayStopButton.Image = global::BrideRen.Properties.Resources.Replay_Stop;
            this.replayStopButton.Name = "replayStopButton";
            this.replayStopButton.Text = "Stop";
            this.replayStopButton.Click += new System.EventHandler(this.replayStopButton_Click);
            // 
            // Killfeed
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1100, 650);
            this.Controls.Add(this.terminal);
            this.Controls.Add(this.toolStrip);
            this.Controls.Add(this.menuStrip);
            this.Icon = global::BrideRen.Properties.Resources.ZenbeRix_icon;
            this.MainMenuStrip = this.menuStrip;
            this.Name = "Killfeed";
            this.Text = BuildConstants.AppName;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Killfeed_FormClosing);
            this.Shown += new System.EventHandler(this.Killfeed_Shown);
            this.menuStrip.ResumeLayout(false);
            this.menuStrip.PerformLayout();
            this.toolStrip.ResumeLayout(false);
            this.toolStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private BrideRen.Terminal terminal;
        private System.Windows.Forms.MenuStrip menuStrip;
        private System.Windows.Forms.ToolStripMenuItem discordMenu;
        private System.Windows.Forms.ToolStripMenuItem installGuidLabel;
        private System.Windows.Forms.ToolStripTextBox installGuidBox;
        private System.Windows.Forms.ToolStripMenuItem webSocketMenu;
        private System.Windows.Forms.ToolStripMenuItem wsStartStopItem;
        private System.Windows.Forms.ToolStripMenuItem wsAutoStartItem;
        private System.Windows.Forms.ToolStripMenuItem wsPortLabel;
        private System.Windows.Forms.ToolStripTextBox wsPortBox;
        private System.Windows.Forms.ToolStripMenuItem wsPUKillItem;
        private System.Windows.Forms.ToolStripMenuItem wsPUDeathItem;
        private System.Windows.Forms.ToolStripMenuItem wsAllACItem;
        private System.Windows.Forms.ToolStripMenuItem wsACSummaryItem;
        private System.Windows.Forms.ToolStripMenuItem wsOopsiesItem;
        private System.Windows.Forms.ToolStripMenuItem replayMenu;
        private System.Windows.Forms.ToolStripMenuItem replayOpenItem;
        private System.Windows.Forms.ToolStripMenuItem replayIgnoreIntervalsItem;
        private System.Windows.Forms.ToolStripMenuItem viewMenu;
        private System.Windows.Forms.ToolStripMenuItem viewVerboseItem;
        private System.Windows.Forms.ToolStripMenuItem viewTraceItem;
        private System.Windows.Forms.ToolStripMenuItem viewGameLogsItem;
        private System.Windows.Forms.ToolStripMenuItem viewSCWatcherItem;
        private System.Windows.Forms.ToolStripMenuItem lineLimitLabel;
        private System.Windows.Forms.ToolStripTextBox lineLimitBox;
        private System.Windows.Forms.ToolStrip toolStrip;
        private System.Windows.Forms.ToolStripButton replayPlayPauseButton;
        private System.Windows.Forms.ToolStripButton replayNextButton;
        private System.Windows.Forms.ToolStripButton replayStopButton;
    }
}
