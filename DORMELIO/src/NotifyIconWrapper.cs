/*
 * Runs the tray icon and its right-click menu. Menu clicks become JSON commands sent through
 * AppScope.WritePipe, and messages read back from the pipe arrive at OnPipeRead, which changes the
 * icon and the menu. OnPipeRead never sets the items' Enabled directly. It stores four flags, and
 * the menu's Opening handler copies them onto the items each time the menu is about to appear. The
 * constructor must run InitializeComponent before anything else, then replaces the designer's
 * texts and icon with resource values.
 */
using DORMELIO.Utility;
using PipeJson;
using System;
using System.Windows.Forms;
using System.Windows;
using System.ComponentModel;

namespace DORMELIO
{
    /// <summary>
    /// タスクトレイのアイコンとメニューを管理する。
    /// </summary>
    public class NotifyIconWrapper : Component
    {
        /// <summary>
        /// Menu enable states written by OnPipeRead and read only by
        /// TaskTrayContextMenuStrip_Opening. Until the first pipe message they leave Disconnect and
        /// Pause enabled and Awaiting and Connect disabled.
        /// </summary>
        private bool AwaitingEnable = false;
        private bool ConnectEnable = false;
        private bool DisconnectEnable = true;
        private bool PauseEnable = true;

        /// <summary>
        /// Owns the NotifyIcon and ContextMenuStrip built in InitializeComponent, so Dispose
        /// releases both through it.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.NotifyIcon TaskTrayNotifyIcon;
        private System.Windows.Forms.ContextMenuStrip TaskTrayContextMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem ShowMenuItem;
        private System.Windows.Forms.ToolStripMenuItem CloseMenuItem;
        private System.Windows.Forms.ToolStripMenuItem AwaitingMenuItem;
        private System.Windows.Forms.ToolStripMenuItem ConnectMenuItem;
        private System.Windows.Forms.ToolStripMenuItem DisconnectMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem PauseMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripMenuItem SettingMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.ToolStripMenuItem HelpMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
        private System.Windows.Forms.ToolStripMenuItem ShowIpMenuItem;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public NotifyIconWrapper()
        {
            // Every control field is null until this runs, so all later constructor lines depend
            // on it coming first.
            this.InitializeComponent();

            // Replaces the icon loaded by InitializeComponent, so the tray starts with the
            // disconnected image.
            this.TaskTrayNotifyIcon.Icon = Properties.Resources.DisConnectedButtonIcon;

            // イベントハンドラを追加
            ShowMenuItem.Click += this.toolStripMenuItem_Click;
            // Every item shares one handler that branches on sender. Help is not wired here
            // because InitializeComponent already subscribes it.
            CloseMenuItem.Click += this.toolStripMenuItem_Click;
            DisconnectMenuItem.Click += this.toolStripMenuItem_Click;
            AwaitingMenuItem.Click += this.toolStripMenuItem_Click;
            ConnectMenuItem.Click += this.toolStripMenuItem_Click;
            PauseMenuItem.Click += this.toolStripMenuItem_Click;
            SettingMenuItem.Click += this.toolStripMenuItem_Click;
            ShowIpMenuItem.Click += this.toolStripMenuItem_Click;

            //メニューの名称を設定
            TaskTrayNotifyIcon.Text = Properties.Resources.appName;
            // Overwrites the placeholder texts from InitializeComponent. ShowMenuItem is not
            // touched and keeps its designer text.
            AwaitingMenuItem.Text = Properties.Resources.connectionStandby;
            ConnectMenuItem.Text = Properties.Resources.connect;
            DisconnectMenuItem.Text = Properties.Resources.disconnect;
            PauseMenuItem.Text = Properties.Resources.pause;
            SettingMenuItem.Text = Properties.Resources.setting;
            ShowIpMenuItem.Text = Properties.Resources.showIpAddress;
            HelpMenuItem.Text = Properties.Resources.help;
            CloseMenuItem.Text = Properties.Resources.end;

        }

        /// <summary>
        /// メニュー項目がクリックされた際に呼ばれるハンドラ
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void toolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Stays true for every item except Show and Close, so those other items are followed
            // by the ASK_STATES request at the end.
            var noOpenSettingTab = true;
            if(sender == ShowMenuItem)
            {
                noOpenSettingTab = false;
                ShowWindow();
            }
            else if(sender == CloseMenuItem)
            {
                noOpenSettingTab = false;

                //プログラムの終了
                AppScope.Shutdown();
            }
            else if(sender == AwaitingMenuItem)
            {
                //バックグラウンド起動時、自動起動では手動接続とする
                AppScope.ManualConnect = true;
                // ManualConnect is set before the request goes out. OnPipeRead clears it on
                // TCP_START_* and checks IsWorkingManualConnect on TCP_DISCONNECT to decide
                // whether to show the failure box.
                AppScope.WritePipe(JsonCommand.GetSimpleCmd(CMD.TCP_START_SERVER));
            }
            else if(sender == ConnectMenuItem)
            {
                var connectWindow = new ConnectWindow();
                var dialogRet = connectWindow.ShowDialog();

                // ShowDialog returns a nullable bool, so false and null both count as cancelled
                // and nothing is sent.
                if (dialogRet == true)
                {
                    //バックグラウンド起動時、自動起動では手動接続とする
                    AppScope.ManualConnect = true;
                    AppScope.WritePipe(JsonCommand.GetConnectClient(connectWindow.Address, connectWindow.Port));
                }
            }
            else if (sender == PauseMenuItem)
            {
                // The same SLEEP command is sent whether the item reads pause or resume. Only the
                // reply handled in OnPipeRead flips the text.
                AppScope.WritePipe(JsonCommand.GetSimpleCmd(CMD.SLEEP));
            }
            else if (sender == DisconnectMenuItem)
            {
                // Cleared before the request is written, ahead of the TCP_DISCONNECT reply that
                // OnPipeRead checks with IsWorkingManualConnect.
                AppScope.ManualConnect = false;
                AppScope.WritePipe(JsonCommand.GetSimpleCmd(CMD.TCP_DISCONNECT));
            }
            else if(sender == SettingMenuItem)
            {
                // When the pipe is not connected, a disconnect request is written before the
                // settings dialog opens.
                if (!AppScope.IsConnected())
                {
                    AppScope.ManualConnect = false;
                    AppScope.WritePipe(JsonCommand.GetSimpleCmd(CMD.TCP_DISCONNECT));
                }

                var settingWindow = new SettingWindow();
                var dialogRet = settingWindow.ShowDialog();

                if (dialogRet == true)
                {
                    // Settings are pushed only after the dialog is confirmed with OK.
                    AppScope.WritePipe(JsonCommand.GetSimpleCmd(CMD.UPDATE_SETTING));
                }
            }
            else if(sender == HelpMenuItem)
            {
                TutorialUtility.Show(TutorialUtility.FIRST_TIME, true);
            }
            else if (sender == ShowIpMenuItem)
            {
                IpWindow.Open();
            }

            //バックグラウンドから起動する
            if (noOpenSettingTab && System.Environment.UserName != AppScope.SYSTEM_USER)
            {
                // After an action, the current state is requested so the icon and flags get
                // refreshed. This is skipped when the process runs as AppScope.SYSTEM_USER.
                AppScope.WritePipe(JsonCommand.GetSimpleCmd(CMD.ASK_STATES));
            }
        }

        /// <summary>
        /// タスクトレイアイコンのダブルクリックイベントハンドラ
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void notifyIcon1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            ShowWindow();
        }

        /// <summary>
        /// メインウィンドウの表示
        /// </summary>
        private void ShowWindow()
        {
            //ウィンドウが最小化されている場合は
            //元のサイズに戻す処理
            if (AppScope.MainWindow.WindowState == WindowState.Minimized)
            {
                // A minimized window is restored first, because Show and Activate alone would
                // leave it minimized.
                AppScope.MainWindow.WindowState = WindowState.Normal;
            }

            //ウィンドウをアクティブにする
            AppScope.MainWindow.Show();
            AppScope.MainWindow.Activate();
            // Puts the window back on the taskbar when it is reopened from the tray.
            AppScope.MainWindow.ShowInTaskbar = true;
        }

        /// <summary>
        /// The double-click handler that InitializeComponent subscribes to the tray icon.
        /// </summary>
        private void TaskTrayNotifyIcon_MouseDoubleClick(object sender, MouseEventArgs e)
        {
			ShowWindow();
		}

        /// <summary>
        /// Maps each incoming CMD to an icon and a set of enable flags. Start of server or client
        /// means connected, with Disconnect and Pause enabled. SLEEP keeps those but shows resume.
        /// TCP_DISCONNECT means disconnected, with Awaiting and Connect enabled. WORKING leaves
        /// only Disconnect enabled. Any other CMD changes nothing.
        /// </summary>
        public void OnPipeRead(JsonCommand.JsonSimpleEntity jsonEntity)
        {
            switch ((CMD)jsonEntity.CMD)
            {
                case CMD.TCP_START_SERVER:
                case CMD.TCP_START_CLIENT:
                    // A started connection ends any pending manual attempt.
                    AppScope.ManualConnect = false;
                    TaskTrayNotifyIcon.Icon = Properties.Resources.ConnectedButtonIcon;
                    AwaitingEnable = false;
                    ConnectEnable = false;
                    DisconnectEnable = true;
                    PauseEnable = true;
                    PauseMenuItem.Text = Properties.Resources.pause;
                    break;

                case CMD.SLEEP:
                    AwaitingEnable = false;
                    ConnectEnable = false;
                    DisconnectEnable = true;
                    PauseEnable = true;
                    // While paused, the pause item shows resume. The other cases reset it to
                    // pause.
                    PauseMenuItem.Text = Properties.Resources.resume;
                    break;

                case CMD.TCP_DISCONNECT:
                    TaskTrayNotifyIcon.Icon = Properties.Resources.DisConnectedButtonIcon;
                    AwaitingEnable = true;
                    ConnectEnable = true;
                    DisconnectEnable = false;
                    PauseEnable = false;
                    PauseMenuItem.Text = Properties.Resources.pause;
                    // The warning appears only while a manual connect is in progress.
                    // ManualConnect is cleared before the modal box blocks this call.
                    if (AppScope.IsWorkingManualConnect())
                    {
                        AppScope.ManualConnect = false;
                        System.Windows.MessageBox.Show(DORMELIO.Properties.Resources.connectFailureMsg,
                                                       DORMELIO.Properties.Resources.appName,
                                                       System.Windows.MessageBoxButton.OK,
                                                       System.Windows.MessageBoxImage.Warning);
                    }
                    break;
                case CMD.WORKING:
                    // Only a JsonSubCmdEntity carries SUBCMD. A plain entity, or a SUBCMD other
                    // than TCP_START_SERVER or TCP_START_CLIENT, keeps the current icon but still
                    // updates the menu state.
                    JsonCommand.JsonSubCmdEntity subCmd = jsonEntity as JsonCommand.JsonSubCmdEntity;
                    if (subCmd != null)
                    {
                        if (subCmd.SUBCMD == (byte)CMD.TCP_START_SERVER)
                        {
                            TaskTrayNotifyIcon.Icon = Properties.Resources.AcceptConnectButtonIcon;
                        }
                        else if (subCmd.SUBCMD == (byte)CMD.TCP_START_CLIENT)
                        {
                            TaskTrayNotifyIcon.Icon = Properties.Resources.ConnectButtonIcon;
                        }
                    }

                    // Pause is disabled while working, so Disconnect is the only connection action
                    // offered.
                    AwaitingEnable = false;
                    ConnectEnable = false;
                    DisconnectEnable = true;
                    PauseEnable = false;
                    PauseMenuItem.Text = Properties.Resources.pause;
                    break;
            }
        }

        /// <summary>
        /// Runs each time the menu is about to open, so flag changes from OnPipeRead show up on the
        /// next open. It logs the thread id on entry and exit.
        /// </summary>
        private void TaskTrayContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            AppScope.Log.Debug("Entry TaskTrayContextMenuStrip_Opening ThreadId=" + System.Threading.Thread.CurrentThread.ManagedThreadId);
            AwaitingMenuItem.Enabled = AwaitingEnable;
            ConnectMenuItem.Enabled = ConnectEnable;
            DisconnectMenuItem.Enabled = DisconnectEnable;
            PauseMenuItem.Enabled = PauseEnable;
            AppScope.Log.Debug("Exit TaskTrayContextMenuStrip_Opening ThreadId=" + System.Threading.Thread.CurrentThread.ManagedThreadId);
        }

        /// <summary>
        /// 表示(true)、非表示(false) タスクトレイのアイコンの表示を行う。
        /// </summary>
        public bool Visible
        {
            // Passes straight through to the NotifyIcon's own visibility.
            get
            {
                return TaskTrayNotifyIcon.Visible;
            }
            set
            {
                TaskTrayNotifyIcon.Visible = value;
            }
        }

        /// <summary>
        /// These three menu handlers only write a debug log line with the current thread id.
        /// </summary>
        private void TaskTrayContextMenuStrip_MouseMove(object sender, MouseEventArgs e)
        {
            AppScope.Log.Debug("TaskTrayContextMenuStrip_MouseMove ThreadId=" + System.Threading.Thread.CurrentThread.ManagedThreadId);
        }

        private void TaskTrayContextMenuStrip_Opened(object sender, EventArgs e)
        {
            AppScope.Log.Debug("TaskTrayContextMenuStrip_Opened ThreadId=" + System.Threading.Thread.CurrentThread.ManagedThreadId);
        }

        private void TaskTrayContextMenuStrip_Click(object sender, EventArgs e)
        {
            AppScope.Log.Debug("TaskTrayContextMenuStrip_Click ThreadId=" + System.Threading.Thread.CurrentThread.ManagedThreadId);
        }

        /// <summary>
        /// Disposing the container also disposes the NotifyIcon and the menu strip registered with
        /// it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the controls, adds the items to the strip in display order, and subscribes the
        /// icon double-click, the menu's Opening, Opened, Click and MouseMove events, and the Help
        /// click. Most texts set here are placeholders that the constructor overwrites.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(NotifyIconWrapper));
            this.TaskTrayNotifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.TaskTrayContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.ShowMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.AwaitingMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ConnectMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.DisconnectMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.PauseMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.SettingMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ShowIpMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.HelpMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this.CloseMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.TaskTrayContextMenuStrip.SuspendLayout();
            // 
            // TaskTrayNotifyIcon
            // 
            this.TaskTrayNotifyIcon.ContextMenuStrip = this.TaskTrayContextMenuStrip;
            this.TaskTrayNotifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("TaskTrayNotifyIcon.Icon")));
            this.TaskTrayNotifyIcon.Text = "PCKB";
            this.TaskTrayNotifyIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.TaskTrayNotifyIcon_MouseDoubleClick);
            // 
            // TaskTrayContextMenuStrip
            // 
            this.TaskTrayContextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ShowMenuItem,
            this.toolStripSeparator1,
            this.AwaitingMenuItem,
            this.ConnectMenuItem,
            this.DisconnectMenuItem,
            this.PauseMenuItem,
            this.toolStripSeparator2,
            this.SettingMenuItem,
            this.ShowIpMenuItem,
            this.toolStripSeparator3,
            this.HelpMenuItem,
            this.toolStripSeparator4,
            this.CloseMenuItem});
            this.TaskTrayContextMenuStrip.Name = "TaskTrayContextMenuStrip";
            this.TaskTrayContextMenuStrip.Size = new System.Drawing.Size(180, 226);
            this.TaskTrayContextMenuStrip.Opening += new System.ComponentModel.CancelEventHandler(this.TaskTrayContextMenuStrip_Opening);
            this.TaskTrayContextMenuStrip.Opened += new System.EventHandler(this.TaskTrayContextMenuStrip_Opened);
            this.TaskTrayContextMenuStrip.Click += new System.EventHandler(this.TaskTrayContextMenuStrip_Click);
            this.TaskTrayContextMenuStrip.MouseMove += new System.Windows.Forms.MouseEventHandler(this.TaskTrayContextMenuStrip_MouseMove);
            // 
            // ShowMenuItem
            // 
            this.ShowMenuItem.Name = "ShowMenuItem";
            this.ShowMenuItem.Size = new System.Drawing.Size(179, 22);
            this.ShowMenuItem.Text = "表示";
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(176, 6);
            // 
            // AwaitingMenuItem
            // 
            this.AwaitingMenuItem.Name = "AwaitingMenuItem";
            this.AwaitingMenuItem.Size = new System.Drawing.Size(179, 22);
            this.AwaitingMenuItem.Text = "toolStripMenuItem1";
            // 
            // ConnectMenuItem
            // 
            this.ConnectMenuItem.Name = "ConnectMenuItem";
            this.ConnectMenuItem.Size = new System.Drawing.Size(179, 22);
            this.ConnectMenuItem.Text = "toolStripMenuItem1";
            // 
            // DisconnectMenuItem
            // 
            this.DisconnectMenuItem.Name = "DisconnectMenuItem";
            this.DisconnectMenuItem.Size = new System.Drawing.Size(179, 22);
            this.DisconnectMenuItem.Text = "toolStripMenuItem1";
            // 
            // PauseMenuItem
            // 
            this.PauseMenuItem.Name = "PauseMenuItem";
            this.PauseMenuItem.Size = new System.Drawing.Size(179, 22);
            this.PauseMenuItem.Text = "toolStripMenuItem1";
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(176, 6);
            // 
            // SettingMenuItem
            // 
            this.SettingMenuItem.Name = "SettingMenuItem";
            this.SettingMenuItem.Size = new System.Drawing.Size(179, 22);
            this.SettingMenuItem.Text = "toolStripMenuItem1";
            // 
            // ShowIpMenuItem
            // 
            this.ShowIpMenuItem.Name = "ShowIpMenuItem";
            this.ShowIpMenuItem.Size = new System.Drawing.Size(179, 22);
            this.ShowIpMenuItem.Text = "Show IP Address";
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(176, 6);
            // 
            // HelpMenuItem
            // 
            this.HelpMenuItem.Name = "HelpMenuItem";
            this.HelpMenuItem.Size = new System.Drawing.Size(179, 22);
            this.HelpMenuItem.Text = "Help";
            this.HelpMenuItem.Click += new System.EventHandler(this.toolStripMenuItem_Click);
            // 
            // toolStripSeparator4
            // 
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            this.toolStripSeparator4.Size = new System.Drawing.Size(176, 6);
            // 
            // CloseMenuItem
            // 
            this.CloseMenuItem.Name = "CloseMenuItem";
            this.CloseMenuItem.Size = new System.Drawing.Size(179, 22);
            this.CloseMenuItem.Text = "終了";
            this.TaskTrayContextMenuStrip.ResumeLayout(false);
        }

    }
}
