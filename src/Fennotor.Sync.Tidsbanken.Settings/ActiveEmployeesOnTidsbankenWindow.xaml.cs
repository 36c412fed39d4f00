using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using System.Data;
using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Sync.Tidsbanken.Settings
{
    /// <summary>
    /// Interaction logic for ActiveEmployeesOnTidsbankenWindow.xaml
    /// </summary>
    public partial class ActiveEmployeesOnTidsbankenWindow : Window
    {

        /// <summary>
        /// Set only by Setup. While it is null, LoadDataFromUni shows an error and loads no rows.
        /// </summary>
        IUniClientConnection conn;

        /// <summary>
        /// Item class with employee number and description.
        /// </summary>
        
        public List<Item> ItemList { get; set; }

        /// <summary>
        /// If ActiveEmployeesOnTidsbankenList list is emty the default values 
        /// will be added (all active employees on Tidsbanken). 
        /// </summary>
        private List<int> ActiveEmployeesList;
        
        /// <summary>
        /// Constractor.
        /// </summary>
        public ActiveEmployeesOnTidsbankenWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Setup.
        /// </summary>
        /// <param name="connection"></param>
        public void Setup(IUniClientConnection connection)
        {
            conn = connection;
            LoadDataFromUni();
        }

        /// <summary>
        /// Returns the same list instance the checkboxes edit, so a caller holding it sees every
        /// check and uncheck. Assign it before Setup, because Setup loads the rows from it at once.
        /// </summary>
        public List<int> ActiveEmployeesOnTidsbankenList
        {
            get
            {
                return ActiveEmployeesList;
            }
            set
            {
              ActiveEmployeesList = value;
            }
        }

        /// <summary>
        /// Load data in datagrid.
        /// </summary>
        private void LoadDataFromUni()
        {
            string sql = "";
            // Cleared before the query so that a failed or empty load leaves no rows from an
            // earlier load.
            datagridEmployees.ItemsSource = new List<Item>();
            bool found = false;
            bool setDefaultActiveEmployees = false;

            if (ActiveEmployeesList == null)
            {
                ActiveEmployeesList = new List<int>();
            }

            // check if ActiveEmployeesList list is empty the default values will be added (all active employees on Tidsbanken). 
            if (ActiveEmployeesList.Count == 0) {

                // An empty list means all employees. Example: an empty list and three rows
                // returned gives a list of those three numbers, all shown checked.
                setDefaultActiveEmployees = true;
            }


            if (conn != null)
            {

                try
                {


                    sql += " set dateformat dmy; ";
                    sql += " select em.EmployeeNumber ";
                    sql += " ,na.Name ";
                    sql += " FROM c..tl_employee em ";
                    // The row order here is the order of the ListBox.
                    sql += " INNER JOIN c..c_name na on em.nameid = na.id order by em.EmployeeNumber;  ";

                    DataTable infoTbl = conn.ExecuteDataTable(sql);

                    if (infoTbl != null && infoTbl.Rows.Count > 0)
                    {
                        // Loop through all employees.
                        ItemList = new List<Item>();
                        foreach (DataRow row in infoTbl.Rows)
                        {   
                            found = false;
                            if (setDefaultActiveEmployees)
                            {
                                // The unboxing cast needs the EmployeeNumber column to come back
                                // as int, or it throws InvalidCastException.
                                ActiveEmployeesList.Add((int)row["EmployeeNumber"]);
                                found = true;
                            }
                            else
                            {

                                found = false;
                                // Check if the employee in the list and is active on Tidsbanken
                                foreach (int i in ActiveEmployeesList)
                                {
                                    if (i == (int)row["EmployeeNumber"])
                                    {
                                        // Yes, the employee is in the list and is active on Tidsbanken.
                                        found = true;
                                    }
                                }
                            }

                           
                            ItemList.Add(new Item((int)row["EmployeeNumber"], row["Name"].ToString(), found));
                        }

                        datagridEmployees.ItemsSource = ItemList;
                        // No row starts selected.
                        datagridEmployees.SelectedIndex = -1;
                    }
                    else
                    {
                        MessageBox.Show("No employees found.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);

                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
            else
            {
                MessageBox.Show("Connection object  is  null.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;

            }
        }

        /// <summary>
        /// Item is checked - Add employee to ActiveEmployeeOnTidsbankenList list.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnChecked(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = (CheckBox)sender;
            bool isChecked = checkBox.IsChecked.Value;
            // Content is bound to ID in the XAML and parsed back as the employee number, so ID
            // must render as a plain integer. Checked also fires when the binding sets IsChecked
            // on an already active row as it is shown.
            string id = checkBox.Content.ToString();
            AddRemoveActiveEmployeeOnTidsbankenList(id, isChecked);

        }

        /// <summary>
        /// Item is unchecked - Remove employee from ActiveEmployeeOnTidsbankenList list.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnUnchecked(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = (CheckBox)sender;
            bool isChecked = checkBox.IsChecked.Value;
            string id = checkBox.Content.ToString();
            AddRemoveActiveEmployeeOnTidsbankenList(id, isChecked);
        }


        private void ButtonWindowExit_Click(object sender, RoutedEventArgs e)
        {

            Close();
        }

        /// <summary>
        /// Add or remove employee from ActiveEmployeeOnTidsbankenList list.
        /// </summary>
        /// <param name="id">Employee number</param>
        /// <param name="inChecked">employee checked or unchecked</param>
        private void AddRemoveActiveEmployeeOnTidsbankenList(string id, bool inChecked)
        {
            bool found = false;

            // Adding only when missing keeps this method from adding duplicates. List.Remove drops
            // only the first match.
            foreach (int i in ActiveEmployeesList)
            {
                // int.Parse throws FormatException if the checkbox content is not numeric.
                if (i == int.Parse(id))
                {
                    found = true;
                }
            }

            if (inChecked && (!found))
            {
                // Add employee to list. 
                ActiveEmployeesList.Add(int.Parse(id));
            }

            if ((!inChecked) && found)
            {
                // Remove employee from list.  
                ActiveEmployeesList.Remove(int.Parse(id));
            }


            // Edit tl_employee to trigger replication.
            string sql = @"
UPDATE c..tl_employee
set lastedit = getdate()
WHERE EmployeeNumber = @1
";

            // This runs on every check and uncheck, even when the list did not change. It reaches
            // the database at once, while the list is only held in memory for the caller.
            conn.Execute(sql, id);

        }

    }
}
