/*
 * Login dialog that builds a connection from the client number, year, user name and password typed
 * into it. A successful login stores the connection and closes the window. A failed login shows an
 * error and leaves the window open for another try. The caller reads Connection after the window
 * closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Sync.Tidsbanken.Settings
{
    /// <summary>
    /// Interaction logic for UOConnectionWindow.xaml
    /// </summary>
    public partial class UOConnectionWindow : Window
    {
        IUniClientConnection conn;

        /// <summary>
        /// Constractor.
        /// </summary>
        public UOConnectionWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Stays null if the window is cancelled or every login attempt fails.
        /// </summary>
        public IUniClientConnection Connection
        {
            get { return conn; }
        }

        private void btCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btLogin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Both numbers pass through StringToInt, so text that is not a number reaches the
                // login as 0 instead of throwing here. The connection field is only assigned when
                // this call returns normally.
                conn = ConnectionHelper.CreateUniClientConnectionFromUniLogin(
                    StringToInt(txtClientNr.Text),
                    StringToInt(txtYear.Text),
                    4,
                    -1,
                    txtUserName.Text,
                    txtPassword.Password,
                    null);


            }
            catch (Exception)
            {
                // The exception's details are not shown. Returning keeps the dialog open.
                MessageBox.Show("Login  failed!", "", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            this.Close();
        }

        /// <summary>
        /// Convert string to int
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private int StringToInt(string value)
        {
            int result;
            // "2024" gives 2024, while "" or "abc" fails TryParse and falls through to 0.
            if (int.TryParse(value, out result))
            {
                return result;
            }

            return 0;


        }
    }
}
