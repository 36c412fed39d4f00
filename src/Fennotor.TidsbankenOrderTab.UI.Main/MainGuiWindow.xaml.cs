/*
 * Shows the Tidsbanken settings for one order: a sync checkbox and status labels filled through
 * BTidsbankenOrderTab, and an active checkbox that is read and written with direct SQL on the
 * connection. Every assignment to CurrentOrderId runs Setup, which fills the form for positive ids
 * and then runs LoadCB. The active box's handlers write to the database unless the loading flag
 * shows that LoadCB is only showing stored state.
 */
using System;
using System.Linq;
using System.Windows;
using System.Data;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.TidsbankenOrderTab.Data.Main;
using System.Diagnostics;
using System.Reflection;

namespace Fennotor.TidsbankenOrderTab.UI.Main {
  /// <summary>
  /// Interaction logic for MainGuiWindow.xaml
  /// </summary>
  public partial class MainGuiWindow : Window
  {
    /// <summary>
    /// Assign this before CurrentOrderId, because the setter runs Setup, which queries through it.
    /// </summary>
    public IUniClientConnection Connection { get; set; }
    public int CurrentOrderId { 
      // Each assignment reloads the form, even when the value is unchanged.
      set {
        conf_CurrentOrderId = value;
        Setup();
      }
    }
    /// <summary>
    /// Created on the first positive order id and reused for later ids.
    /// </summary>
    private BTidsbankenOrderTab objData;

    /// <summary>
    /// Zero passes the checks against -1 but not the checks for greater than 0, so with 0 Setup
    /// skips FillFormWithData while LoadCB still queries order 0.
    /// </summary>
    private int conf_CurrentOrderId = -1;

    /// <summary>
    /// True while LoadCB sets the active box, so its handlers write nothing for what was only loaded.
    /// </summary>
    private bool loading;

    public MainGuiWindow()
    {
      InitializeComponent();
      VersionLabel();
    }

    private void VersionLabel()
    { 
      try
      {
        var assembly = Assembly.GetExecutingAssembly();
        // When the description attribute is missing, the null cast result makes this line throw,
        // and the catch hides the label.
        var extDesc = ((AssemblyDescriptionAttribute)AssemblyDescriptionAttribute.GetCustomAttribute(assembly, typeof(AssemblyDescriptionAttribute))).Description;
        var dllversion = FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion;
        LabelDllVersion.Content = "Tidsbanken versjon" + " " + dllversion + "  " + extDesc;
      }
      catch
      {
        dlllabel.Visibility = Visibility.Hidden;
      }

    }

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e) {
      // Lays the content out to the window's explicit Width and Height, for example 50 by 50 when
      // ShowDialogDx has shrunk it.
      var size = new Size(this.Width, this.Height);
      this.Measure(size);
      this.Arrange(new Rect(new Point(0, 0), size));
    }

    private void chSyncOrder_Click(object sender, RoutedEventArgs e)
    {
      // Each click on the sync box is saved at once.
      p_SaveData();
    }

    private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
    {
      try
      {
        if (conf_CurrentOrderId != -1 && !loading)
        {
          var sql = "SELECT * from t..Tidsbanken_Order WHERE OrderRef=@1";

          // The update only runs when a row for the order exists; with no row, nothing is inserted
          // and the unticked state is not stored.
          if (Connection.ExecuteDataTable(sql, conf_CurrentOrderId).Rows.Count > 0)
          {
            var sql2 = "UPDATE t..Tidsbanken_Order SET ActiveInTids=0 WHERE OrderRef=@1";
            Connection.ExecuteDataTable(sql2, conf_CurrentOrderId);
          }
        }

      }
      catch (Exception ex)
      {
        MessageBox.Show("Tidsbanken. CheckBox_Unchecked \n" + ex.Message);
      }
    }

    private void CheckBox_Checked(object sender, RoutedEventArgs e)
    {
      try
      {
        if (conf_CurrentOrderId != -1 && !loading)
        {
          var sql = "SELECT * from t..Tidsbanken_Order WHERE OrderRef=@1";
          
          // As in CheckBox_Unchecked, nothing is inserted when the order has no row.
          if (Connection.ExecuteDataTable(sql, conf_CurrentOrderId).Rows.Count > 0)
          {
            var sql2 = "UPDATE t..Tidsbanken_Order SET ActiveInTids=1 WHERE OrderRef=@1";
            Connection.ExecuteDataTable(sql2, conf_CurrentOrderId);
          }
        }

      }
      catch (Exception ex)
      {
        MessageBox.Show("Tidsbanken. CheckBox_Checked \n" + ex.Message);
      }
    }

    private void CheckBox_Loaded(object sender, RoutedEventArgs e)
    {
      LoadCB();
    }

    /// <summary>
    /// Sets the active box from the order: a closed order gets a disabled, unticked box and the red
    /// label, and an open order gets an enabled box ticked from ActiveInTids.
    /// </summary>
    private void LoadCB()
    {
      try
      {
        loading = true;
        if (conf_CurrentOrderId > -1)
        {
          var sql = "SELECT ISNULL(ms_avsluttet,0) FROM c..Ordre WHERE Ordrenr=@1";
          // A null closed flag reads as 0, so the order is treated as open; 1 and -1 both mean closed.
          if (Connection.GetSQLDefault(sql, (short)0, conf_CurrentOrderId) != 0)
          {
            RedLabel.Visibility = Visibility.Visible;
            CBorderActiv.IsEnabled = false;
            // Setting IsChecked raises Unchecked, which writes nothing while loading.
            CBorderActiv.IsChecked = false;
          }
          else
          {
            CBorderActiv.IsEnabled = true;
            RedLabel.Visibility = Visibility.Hidden;
            // ISNULL with 1 means a stored null reads as active; a stored 0 reads as inactive.
            var dict = Connection.GetDict("SELECT ISNULL(ActiveInTids,1) AS ActiveInTids from t..Tidsbanken_Order WHERE OrderRef=@1", conf_CurrentOrderId);
            CBorderActiv.IsEnabled = true;

            try
            {
              // The value is compared as text, so only exactly "1" ticks the box.
              var cc = dict["ActiveInTids"]?.ToString() ?? "";
              CBorderActiv.IsChecked = (cc == "1");
            }
            catch {
              // When the lookup fails, for example with no row for the order, the box shows
              // active; setting IsChecked raises Checked, which writes nothing while loading.
              CBorderActiv.IsChecked = true;
            }
          }
        }
        else
        {
          // With no order the box is disabled and cleared.
          CBorderActiv.IsEnabled = false;
          CBorderActiv.IsChecked = false;
        }
      }
      catch (Exception ex)
      {
        MessageBox.Show("Tidsbanken. LoadCB \n" + " ordre " + conf_CurrentOrderId.ToString() + "\n" + ex.Message);
      }
      finally
      {
        // Reset even when a query throws, so that later user clicks are saved.
        loading = false;
      }
    }

    public void Setup() {
      if (conf_CurrentOrderId > 0)
      {
        if (objData == null)
        {
          objData = new BTidsbankenOrderTab(Connection);
        }
        FillFormWithData();
      }
      if (conf_CurrentOrderId != -1)
      {
        // LoadCB runs next and disables the box again for a closed order.
        CBorderActiv.IsEnabled = true;
      }
      else
      {
        CBorderActiv.IsEnabled = false;
      }
      LoadCB();
    }

    private void FillFormWithData()
    {
      DataTable objTable = null;
      // Defaults are set first, so an order with no row does not keep the previous order's values.
      chSyncOrder.IsChecked = false;
      lbStatus.Content = "...";
      lbLastSyncDate.Content = "...";


      if (conf_CurrentOrderId > 0)
      {
        objData.OrderRef = conf_CurrentOrderId;
        objTable = objData.GetData();

        if (objTable != null)
        {
          if (objTable.Rows.Count > 0)
          {
            foreach (DataRow objRow in objTable.Rows)
            {
              // SyncActive must come back as an int for this cast; an empty status or date shows
              // as "...".
              chSyncOrder.IsChecked = (int)objRow["SyncActive"] == 1;
              lbStatus.Content = (objRow["SyncStatus"].ToString() == "" ? "..." : objRow["SyncStatus"].ToString());
              lbLastSyncDate.Content = (objRow["SyncDate"].ToString() == "" ? "..." : objRow["SyncDate"].ToString());
              break; //there should be only 1 row
            }
          }
        }
        else if (objData.ErrorMessage != "")
        {
          MessageBox.Show("Tidsbanken Tab ERROR: " + objData.ErrorMessage);
        }
      }
    }

    /// <summary>
    /// Saves the sync box for the OrderRef that FillFormWithData last set, and reports a failure
    /// only by message box. It returns true in every case.
    /// </summary>
    public bool p_SaveData() {

      if (conf_CurrentOrderId > 0)
      {
        if (!objData.SaveData(chSyncOrder.IsChecked.Value))
        {
          MessageBox.Show("Tidsbanken Tab ERROR: " + objData.ErrorMessage);
        }
      }

      return true;
    }

    public bool SaveData(int currentNo)
    {
      return true;
    }

    public bool CheckSave() {
      return true;
    }
  }
}
