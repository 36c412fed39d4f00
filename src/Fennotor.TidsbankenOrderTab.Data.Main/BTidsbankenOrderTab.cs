/*
 * Reads and writes the sync flag of one order in t..Tidsbanken_Order, keyed by OrderRef, over a
 * shared client connection. Set OrderRef before calling GetData or SaveData. Both clear
 * ErrorMessage first and, on failure, leave the reason there instead of throwing. SaveData also
 * stamps LastEdit on the dimension row matched through the order's Dim1.
 */
using Fennotor.Interop.UniV3;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Interop.UniV3.UserConnections.ConnectionExtensions;
using System;
using System.Collections.Generic;
using System.Data;

namespace Fennotor.TidsbankenOrderTab.Data.Main
{
    public class BTidsbankenOrderTab
    {
        public IUniClientConnection Connection { get; set; }
        public int OrderRef { get; set; }
        public String ErrorMessage = "";

        public BTidsbankenOrderTab(IUniClientConnection connection)
        {
            Connection = connection;
            ErrorMessage = "";
        }


        public DataTable GetData()
        {
            String sql = "";
            DataTable dataTable = null;
            ErrorMessage = "";

            // abs turns a stored -1 into 1 and isnull turns a missing flag into 0, so a row saved
            // by SaveData(true) reads back SyncActive = 1.
            sql = "select abs(isnull(SyncActive,0)) SyncActive,SyncStatus,SyncDate from t..Tidsbanken_Order where OrderRef = " +
                this.OrderRef.ToString() +
                ";";

            try
            {
                dataTable = this.Connection.ExecuteDataTable(sql);
            }
            catch (Exception ex)
            {
                // Callers tell failure apart by a null table together with a set ErrorMessage.
                dataTable = null;
                ErrorMessage = ex.Message;
            }
            return dataTable;
        }

        public Boolean SaveData(Boolean SyncActive)
        {
            ErrorMessage = "";

            try
            {
                int dimTall = this.Connection.GetSQLDefault<int>(@"
                        SELECT TOP 1 d.ID
                        FROM c..ORDRE o
                        inner join y..Dimensjon d on d.DimTall = o.Dim1 and d.DimType = 1
                        WHERE o.Ordrenr = @1 ", -1, this.OrderRef);

                // Only a dimension ID above zero gets the LastEdit stamp; otherwise the flag is
                // still saved.
                if (dimTall > 0)
                {
                    var p = new Dictionary<String, object>()
                    {
                        {"LastEdit",DateTime.Now }
                    };
                    this.Connection.UpdateOrInsert("y..Dimensjon", "ID", dimTall, p);
                }

                var parameters = new Dictionary<string, object>()
                {
                     {"SyncActive", SyncActive ? -1: 0},
                };
                var id = this.Connection.UpdateOrInsert("t..Tidsbanken_Order", "OrderRef", this.OrderRef, parameters);
                // An id of -1 from UpdateOrInsert is treated as the write not having happened.
                if (id == -1)
                {
                    ErrorMessage = "Data was not saved!";
                    return false;
                }
                return true;

            }
            catch (Exception ex)
            {
                ErrorMessage = ex.ToString();
                return false;
            }
        }
    }
}
