/*
 * A WPF window with one check box that shows and sets whether an order is active in
 * Tidsbanken_Order. SetOrder stores the order number, and LoadCB, which also runs when the box
 * loads, reads whether the order is closed and its ActiveInTids value to set the box. The Checked
 * and Unchecked handlers write ActiveInTids as 1 or 0 only for a set order, only outside LoadCB
 * and only when a row for the order already exists, with the Loading flag shared between them and
 * LoadCB.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Sync.Tidsbanken.OrderTab
{
    /// <summary>
    /// Interaction logic for TidsbankenOrderForm.xaml
    /// </summary>
    public partial class TidsbankenOrderForm : Window
    {
        private readonly IUniClientConnection Connection;
        /// <summary>
        /// -1 means no order: the handlers then write nothing, and LoadCB disables and unchecks the
        /// box.
        /// </summary>
        private int OrdreNr = -1;
        /// <summary>
        /// True while LoadCB sets the box, so the handlers write nothing for what was only loaded.
        /// </summary>
        private bool Loading;

        public TidsbankenOrderForm(IUniClientConnection conn)
        {
            this.Connection = conn;
            this.InitializeComponent();
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (this.OrdreNr != -1 && !this.Loading)
            {
                // No row is inserted here, so checking the box for an order with no matching row
                // changes nothing and shows nothing.
                var sql = "SELECT * from t..Tidsbanken_Order WHERE OrderRef=@1";
                var dt = this.Connection.ExecuteDataTable(sql, this.OrdreNr);
                if (dt.Rows.Count > 0)
                {
                    sql = "UPDATE t..Tidsbanken_Order SET ActiveInTids=1 WHERE OrderRef=@1";
                    this.Connection.ExecuteDataTable(sql, this.OrdreNr);
                }
            }
        }

        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (this.OrdreNr != -1 && !this.Loading)
            {
                var sql = "SELECT * from t..Tidsbanken_Order WHERE OrderRef=@1";
                var dt = this.Connection.ExecuteDataTable(sql, this.OrdreNr);
                if (dt.Rows.Count > 0)
                {
                    sql = "UPDATE t..Tidsbanken_Order SET ActiveInTids=0 WHERE OrderRef=@1";
                    this.Connection.ExecuteDataTable(sql, this.OrdreNr);
                }
                else
                {
                    // Unlike checking, unchecking with no row tells the user, naming the order
                    // number.
                    MessageBox.Show("Sync er ikke aktiv for ordre " + this.OrdreNr);
                }
            }
        }

        /// <summary>
        /// LoadCB can change the enabled state set here again, for example disabling the box when
        /// the order is closed.
        /// </summary>
        public void SetOrder(int ordernr)
        {
            if (ordernr != -1)
            {
                this.CBordre.IsEnabled = true;
            }
            else
            {
                this.CBordre.IsEnabled = false;
            }
            this.OrdreNr = ordernr;
            this.LoadCB();
        }

        /// <summary>
        /// Before any SetOrder call OrdreNr is -1, so this leaves the box disabled and unchecked.
        /// </summary>
        private void CheckBox_Loaded(object sender, RoutedEventArgs e)
        {
            this.LoadCB();
        }

        private void LoadCB()
        {
            // Set before any IsChecked change and cleared in finally, so it is reset after the
            // early return or an exception as well.
            this.Loading = true;
            try
            {
                if (this.OrdreNr != -1)
                {
                    // 0 is given as the fallback, and any status other than 1 or -1 treats the
                    // order as open.
                    int Status = this.Connection.GetSQLDefault<int>("SELECT ms_avsluttet FROM c..Ordre WHERE Ordrenr=@1", 0, this.OrdreNr);
                    // Both 1 and -1 count as closed.
                    if (Status == 1 || Status == -1)
                    {
                        this.RedLabel.Visibility = Visibility.Visible;
                        this.CBordre.IsEnabled = false;
                        this.CBordre.IsChecked = false;
                        return;
                    }

                    this.CBordre.IsEnabled = true;
                    this.RedLabel.Visibility = Visibility.Hidden;

                    // The column is unnamed, so the row's single value is read; with no row the catch
                    // leaves the box unchecked.
                    var dict = this.Connection.GetDict("SELECT ISNULL(ActiveInTids,0) from t..Tidsbanken_Order WHERE OrderRef=@1", this.OrdreNr);


                    this.CBordre.IsEnabled = true;
                    var ActiveInTidsVal = "";

                    try
                    {
                        // Single also throws when more than one value comes back; a stored 1 gives
                        // "1" and checks the box, while 0 leaves it unchecked.
                        ActiveInTidsVal = dict.Values.Single()?.ToString() ?? "";
                        // Setting IsChecked raises Checked or Unchecked, which skip their update while
                        // Loading is set.
                        this.CBordre.IsChecked = ActiveInTidsVal == "1";
                    }
                    catch
                    {
                        this.CBordre.IsChecked = false;
                    }
                }
                else
                {
                    this.CBordre.IsEnabled = false;
                    this.CBordre.IsChecked = false;
                }
            }
            finally
            {
                this.Loading = false;
            }
        }

    }
}
