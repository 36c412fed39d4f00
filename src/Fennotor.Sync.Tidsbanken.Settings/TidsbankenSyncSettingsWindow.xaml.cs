/*
 * Edits Tidsbanken sync settings through a view model that is set as the DataContext.
 * PasswordBox.Password cannot be data-bound, so handlers copy the values: Loaded pushes stored
 * values into the boxes, and PasswordChanged copies edits back. The API-key button posts the
 * password, then requests the key and writes it into the ApiKey box, whose change handler stores
 * it. The employee button obtains a connection once, caches it in conn, and edits the employee
 * list in a modal window.
 */
using System;
using Fennotor.Sync.Tidsbanken;
using System.Windows;
using System.Windows.Controls;
using Fennotor.Common.Utils;
using System.Reflection;
using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Sync.Tidsbanken.Settings
{
    /// <summary>
    /// Interaction logic for TidsbankenSyncSettingsWindow.xaml
    /// </summary>
    public partial class TidsbankenSyncSettingsWindow : UserControl
    {
        public string ConnectionInfo
        {
            get { return ViewModel.ConnectionInfo; }
            set { ViewModel.ConnectionInfo = value; }
        }

        TidsbankenSyncSettingsViewModel ViewModel;

        /// <summary>
        /// Stays null until a connection dialog returns one, and is then reused for later clicks.
        /// </summary>
        IUniClientConnection conn;

        public TidsbankenSyncSettingsWindow(TidsbankenSyncSettingsViewModel viewModel)
        {
            ViewModel = viewModel;

            this.InitializeComponent();

            this.DataContext = ViewModel;
        }

        private void ApiKey_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ViewModel.ApiKey = (sender as PasswordBox).Password;
        }

        private void UserPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ViewModel.UserPassword = (sender as PasswordBox).Password;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Assigning Password raises PasswordChanged, which writes the same value back to the
            // view model.
            ApiKey.Password = ViewModel.ApiKey;
            UserPassword.Password = ViewModel.UserPassword;
            // A null value becomes an empty string, and an existing value is kept.
            ViewModel.ImportAktiviteterToField = ViewModel.ImportAktiviteterToField ?? "";
        }

        private void btGetApiKey_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Kontroller at API Url, bruker og passord er utfylt.
                if (ViewModel.ApiURL == null || ViewModel.UserName == null || ViewModel.UserPassword == null)
                {
                    // Only null is tested, so an empty URL, user name or password still goes on to
                    // the requests.
                    MessageBox.Show("Missing URL or User name or Password!", "Feil");

                    return;
                }

                RestServiceClient client = new RestServiceClient();

                // With ApiURL "X" and UserName "u1", this gives "X/Konto/Get/u1". The user name is
                // inserted unescaped.
                string URLGet = ViewModel.ApiURL + "/Konto/Get/" + ViewModel.UserName;
                string URLPost = ViewModel.ApiURL + "/Konto/Post/" + ViewModel.UserName;

                // The password is percent-encoded, so "a b&c" becomes "passord=a%20b%26c".
                string Parms = "passord=" + Uri.EscapeDataString(ViewModel.UserPassword);

                // Sjekk at brukeren finnes
                client.URI = URLPost;
                // The result of this call is not checked. Success is decided by the GET below.
                client.POST4(@"application/x-www-form-urlencoded", "=" + Uri.EscapeDataString(ViewModel.UserPassword), "");

                // Hent apiKey
                client.URI = URLGet;
                // A false result shows client.ERROR and stops before RETURN_DATA is read.
                if (!client.GET3(Parms))
                {
                    MessageBox.Show("Failed get Api key: " + client.ERROR, "Feil");

                    return;
                }

                string re = client.RETURN_DATA;

                // An empty response body is also treated as a failure.
                if (re == "")
                {
                    MessageBox.Show("Failed get Api key: " + client.ERROR, "Feil");
                }
                else
                {
                    // Surrounding quotes are stripped, so "\"abc\"" becomes abc. Setting the box
                    // fires ApiKey_PasswordChanged, which is how the key reaches ViewModel.ApiKey.
                    ApiKey.Password = re.Replace("\"", "");
                }

                return;
            }
            catch (Exception ex)
            {
                MessageBox.Show("btGetApiKey_Click \n " + ex.Message);

                return;
            }
        }

        private void btActivateEmployeesForTidsbanken_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // If the dialog is cancelled, conn stays null, so the next click opens the dialog
                // again.
                if (conn == null)
                {
                    UOConnectionWindow connWindow = new UOConnectionWindow();
                    connWindow.ShowDialog();
                    conn = connWindow.Connection;

                    if (conn == null)
                    {
                        return;
                    }
                }

                ActiveEmployeesOnTidsbankenWindow empsWindow = new ActiveEmployeesOnTidsbankenWindow();

                // When the view model has no list, the window's own list is left in place.
                if (ViewModel.ActiveEmployeeOnTidsbankenList != null)
                {
                    empsWindow.ActiveEmployeesOnTidsbankenList = ViewModel.ActiveEmployeeOnTidsbankenList;
                }

                empsWindow.Setup(conn);

                empsWindow.ShowDialog();

                // The window's list is copied back whether or not the dialog was confirmed,
                // because ShowDialog's result is not checked.
                ViewModel.ActiveEmployeeOnTidsbankenList = empsWindow.ActiveEmployeesOnTidsbankenList;
            }
            catch (Exception ex)
            {
                // Any error is reported here, and conn keeps its cached connection.
                MessageBox.Show("Fatal error: " + ex.Message, "", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }
    }
}
