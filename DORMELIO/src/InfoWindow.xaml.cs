using System.Windows;
using IxdeNor.Setting;

namespace DORMELIO
{
    /// <summary>
    /// InfoWindow.xaml の相互作用ロジック
    /// The information shown at start while the connection is not encrypted.
    /// </summary>
    public partial class InfoWindow : Window
    {
        public InfoWindow()
        {
            InitializeComponent();
            this.Title = Properties.Resources.appName;
            this.Icon = AppScope.MainIcon;
            this.MessageTextBlock.Text = Properties.Resources.notEncryptMsg;
            this.NotShowCheckBox.Content = Properties.Resources.notEncryptCheckMsg;
            this.OkButton.Content = Properties.Resources.ok;
        }

        /// <summary>
        /// 暗号化しない設定の場合にお知らせを表示する
        /// Once its box is ticked, ShownInformation is 1 and the message is not shown again.
        /// </summary>
        public static void ShowMsg()
        {
            AppSettingEntity setting = AppSettingEntity.Read();
            if (setting == null || setting.IsEncrypt || setting.ShownInformation != 0)
            {
                return;
            }

            InfoWindow window = new InfoWindow();
            window.ShowDialog();
            if (window.NotShowCheckBox.IsChecked == true)
            {
                setting.ShownInformation = 1;
                setting.Write();
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
