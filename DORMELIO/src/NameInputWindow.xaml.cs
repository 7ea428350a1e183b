/*
 * A modal dialog that asks for a connection name. Show fills in a starting value and returns the
 * entered text, and the OK handler refuses blank input before closing with a true result.
 */
using System;
using System.Windows;

namespace DORMELIO
{
    /// <summary>
    /// NameInputWindow.xaml の相互作用ロジック
    /// Asks for the name of a connection to save.
    /// </summary>
    public partial class NameInputWindow : Window
    {
        public NameInputWindow()
        {
            InitializeComponent();
            this.Title = Properties.Resources.appName;
            this.Icon = AppScope.MainIcon;
            this.MessageLabel.Content = Properties.Resources.nameInputMsg;
            this.OkButton.Content = Properties.Resources.ok;
            this.CancelButton.Content = Properties.Resources.cancel;
        }

        /// <summary>
        /// 名前入力ダイアログを表示する
        /// </summary>
        /// <param name="name">初期値</param>
        /// <returns>入力された名前。キャンセル時はnull</returns>
        public string Show(string name)
        {
            this.NameTextBox.Text = name;
            // Selecting the whole initial value lets typing replace it outright.
            this.NameTextBox.SelectAll();
            this.NameTextBox.Focus();
            // ShowDialog returns a nullable bool, and both false and null (the window closed
            // another way) count as cancel.
            if (this.ShowDialog() != true)
            {
                return null;
            }
            return this.NameTextBox.Text;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Trim makes a name of only spaces count as empty, though Show still returns the text
            // untrimmed.
            if (String.IsNullOrEmpty(this.NameTextBox.Text.Trim()))
            {
                MessageBox.Show(String.Format(Properties.Resources.emptyInputMsg, Properties.Resources.nameInputMsg),
                    Properties.Resources.error, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Setting DialogResult closes the window and makes ShowDialog in Show return true.
            this.DialogResult = true;
        }
    }
}
