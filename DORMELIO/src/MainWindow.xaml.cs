using System;
using System.ComponentModel;
using System.Windows;
using PipeJson;

namespace DORMELIO
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// The application's one main window: it shows the connection state that the service reports
    /// through the pipe, and keeps its position in the UI settings.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            this.Title = Properties.Resources.appName;
            this.Icon = AppScope.MainIcon;
            this.StatusTextBlock.Text = Properties.Resources.disconnected;

            //前回の位置に表示する
            if (AppScope.UISettingEntity.LocationTop != double.MinValue && AppScope.UISettingEntity.LocationLeft != double.MinValue)
            {
                this.WindowStartupLocation = WindowStartupLocation.Manual;
                this.Top = AppScope.UISettingEntity.LocationTop;
                this.Left = AppScope.UISettingEntity.LocationLeft;
            }

            AppScope.Initialize(this, ((App)Application.Current).component);
        }

        /// <summary>
        /// Shows the state that a message from the service reports; other messages leave it as it is.
        /// </summary>
        public void OnPipeRead(JsonCommand.JsonSimpleEntity jsonEntity)
        {
            JsonCommand.JsonSubCmdEntity subCmd = jsonEntity as JsonCommand.JsonSubCmdEntity;
            switch ((CMD)jsonEntity.CMD)
            {
                case CMD.TCP_START_SERVER:
                case CMD.TCP_START_CLIENT:
                    this.StatusTextBlock.Text = Properties.Resources.connected;
                    this.WorkingRing.IsLoading = false;
                    break;
                case CMD.TCP_DISCONNECT:
                    this.StatusTextBlock.Text = Properties.Resources.disconnected;
                    this.WorkingRing.IsLoading = false;
                    break;
                case CMD.WORKING:
                    // The ring turns while the service waits as server (0) or connects as client (1).
                    this.WorkingRing.IsLoading = subCmd != null && subCmd.SUBCMD <= (byte)CMD.TCP_START_CLIENT;
                    break;
                case CMD.SLEEP:
                    if (subCmd != null && subCmd.SUBCMD == (byte)CMD.OK)
                    {
                        this.StatusTextBlock.Text = Properties.Resources.paused;
                    }
                    break;
            }
        }

        private void Window_LocationChanged(object sender, EventArgs e)
        {
            AppScope.UISettingEntity.LocationTop = this.Top;
            AppScope.UISettingEntity.LocationLeft = this.Left;
            AppScope.UISettingEntity.Write();
        }

        /// <summary>
        /// Closing only hides the window: the tray's Show shows this same window again.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            this.Hide();
        }
    }
}
