/*
 * Fills a modal list with every unicast address of each network interface that is up, leaving out
 * loopback, and closes when its button is pressed.
 */
using System.Net.NetworkInformation;
using System.Windows;

namespace DORMELIO
{
    /// <summary>
    /// IpWindow.xaml の相互作用ロジック
    /// Lists this PC's IP addresses, for the other PC to connect to.
    /// </summary>
    public partial class IpWindow : Window
    {
        public IpWindow()
        {
            InitializeComponent();
            this.Title = Properties.Resources.showIpAddress;
            this.Icon = AppScope.MainIcon;
            this.CloseButton.Content = Properties.Resources.close;

            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }
                foreach (UnicastIPAddressInformation ip in nic.GetIPProperties().UnicastAddresses)
                {
                    // All unicast addresses are listed as text, IPv4 and IPv6 alike, link-local
                    // ones included.
                    this.AddressListBox.Items.Add(ip.Address.ToString());
                }
            }
        }

        /// <summary>
        /// IPアドレス一覧を表示する
        /// </summary>
        public static void Open()
        {
            // ShowDialog blocks until the window closes.
            new IpWindow().ShowDialog();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
