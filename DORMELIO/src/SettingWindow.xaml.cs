/*
 * Edits the app settings. The constructor loads the stored settings and the saved connections into
 * the controls. The OK handler checks the port, copies the controls back into the same settings
 * object and writes it. A separate button asks the service over the pipe to delete every PIN.
 * Automatic connection as a client needs a saved connection, so that option is disabled when none
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using IxdeNor.Setting;
using PipeJson;

namespace DORMELIO
{
    /// <summary>
    /// SettingWindow.xaml の相互作用ロジック
    /// The service's settings: the automatic connection, the default port and encryption.
    /// </summary>
    public partial class SettingWindow : Window
    {
        /// <summary>
        /// Read once in the constructor and written back on OK, so any setting this window does not
        /// show keeps its stored value.
        /// </summary>
        private AppSettingEntity _appSettingEntity;

        public SettingWindow()
        {
            InitializeComponent();
            this.Title = Properties.Resources.setting;
            this.Icon = AppScope.MainIcon;
            this.AutoConnectGroupBox.Header = Properties.Resources.autoConnectSetting;
            this.NoneRadioButton.Content = Properties.Resources.noneConnectMsg;
            this.ServerRadioButton.Content = Properties.Resources.serverConnectMsg;
            this.ClientRadioButton.Content = Properties.Resources.clientConnectMsg;
            this.ConnectionLabel.Content = Properties.Resources.connection;
            this.DefaultPortLabel.Content = Properties.Resources.defaultPort;
            this.EncryptCheckBox.Content = Properties.Resources.securitySetting;
            this.DeletePinButton.Content = Properties.Resources.deletePin;
            this.OkButton.Content = Properties.Resources.ok;
            this.CancelButton.Content = Properties.Resources.cancel;

            this._appSettingEntity = AppSettingEntity.Read();
            // Read returns null when the settings file or its folder is missing, and a new entity
            // then supplies the defaults.
            if (this._appSettingEntity == null)
            {
                this._appSettingEntity = new AppSettingEntity();
            }

            //保存済みの接続先 クライアントとして自動接続するには接続先が必要
            List<ConnectionSettingEntity> connections = ConnectionSettingEntity.Read();
            this.ConnectionComboBox.ItemsSource = connections;
            // FindIndex gives -1 when the stored file name matches no saved connection, which
            // leaves nothing selected until the fallback below picks the first entry.
            this.ConnectionComboBox.SelectedIndex = connections.FindIndex(c => c.FileName == this._appSettingEntity.ConnectionFileName);
            if (this.ConnectionComboBox.SelectedIndex < 0 && connections.Count > 0)
            {
                this.ConnectionComboBox.SelectedIndex = 0;
            }
            // With no saved connections the client option stays disabled, which keeps SelectedItem
            // non-null whenever OK reads it for the client case.
            this.ClientRadioButton.IsEnabled = connections.Count > 0;

            // None is checked first and the next two lines may override it. A stored CLIENT with
            // no saved connections therefore shows as None and is saved as NONE on OK.
            this.NoneRadioButton.IsChecked = true;
            this.ServerRadioButton.IsChecked = this._appSettingEntity.DefaultConnection == DEFAULT_CONNECTION.SERVER;
            this.ClientRadioButton.IsChecked = this._appSettingEntity.DefaultConnection == DEFAULT_CONNECTION.CLIENT && connections.Count > 0;
            this.DefaultPortTextBox.Text = this._appSettingEntity.DefaultPort.ToString();
            this.EncryptCheckBox.IsChecked = this._appSettingEntity.IsEncrypt;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            int port;
            // Any integer from 0 to 65535 passes. Text such as "abc" or "70000" shows an error and
            // leaves the window open with nothing written.
            if (!int.TryParse(this.DefaultPortTextBox.Text, out port) || port < 0 || port > 65535)
            {
                MessageBox.Show(Properties.Resources.portNumberErrorMsg,
                    Properties.Resources.error, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (this.ServerRadioButton.IsChecked == true)
            {
                this._appSettingEntity.DefaultConnection = DEFAULT_CONNECTION.SERVER;
                // Only the client choice keeps a connection file name; the server and none choices
                // clear it.
                this._appSettingEntity.ConnectionFileName = string.Empty;
            }
            else if (this.ClientRadioButton.IsChecked == true)
            {
                this._appSettingEntity.DefaultConnection = DEFAULT_CONNECTION.CLIENT;
                this._appSettingEntity.ConnectionFileName = ((ConnectionSettingEntity)this.ConnectionComboBox.SelectedItem).FileName;
            }
            else
            {
                this._appSettingEntity.DefaultConnection = DEFAULT_CONNECTION.NONE;
                this._appSettingEntity.ConnectionFileName = string.Empty;
            }
            this._appSettingEntity.DefaultPort = port;
            this._appSettingEntity.IsEncrypt = this.EncryptCheckBox.IsChecked == true;
            this._appSettingEntity.Write();

            this.DialogResult = true;
        }

        private void DeletePinButton_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(Properties.Resources.deletePinMsg, Properties.Resources.confirmation,
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                return;
            }

            // The command goes over the pipe to the running service, and the confirmation appears
            // only when WritePipe reports that the write succeeded.
            if (AppScope.WritePipe(JsonCommand.GetSimpleCmd(CMD.DELETE_ALL_PIN)))
            {
                MessageBox.Show(Properties.Resources.deletedPin, Properties.Resources.appName,
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
