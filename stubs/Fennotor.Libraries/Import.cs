// Stand-in for the maker's Fennotor.Import and Fennotor.Connections.USInterop libraries: the ERP's
// transaction import, which turns pending rows of t..Import_TransMain into transactions (t..TransMain).
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Fennotor.Import.Models;
using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Connections.USInterop
{
    public class USUniConnectionInfo
    {
        public USUniConnectionInfo(object us) { US = us; }

        public object US { get; }
    }
}

namespace Fennotor.Import.Models
{
    public class Import_TransMain
    {
        public int ID { get; set; }
        public int Status { get; set; }
    }
}

namespace Fennotor.Import
{
    public class FennotorImportException : Exception
    {
        public FennotorImportException(string message) : base(message) { }
    }

    public class ImportProgressEventArgs : EventArgs
    {
        public int RowsProcessed { get; set; }
        public int RowsTotal { get; set; }
        public int RowsImported { get; set; }
        public int RowsFailed { get; set; }
        public int RowsSkipped { get; set; }
    }

    public class TransImport
    {
        private readonly IUniClientConnection connection;

        public TransImport(Fennotor.Connections.USInterop.USUniConnectionInfo connectionInfo)
        {
            connection = ConnectionHelper.CreateUniClientConnectionFromUS(connectionInfo.US);
        }

        /// <summary>Conditions on t..Import_TransMain, all of which a fetched row meets.</summary>
        public List<string> Where { get; set; } = new List<string>();
        public List<Import_TransMain> Rows { get; private set; }
        public event EventHandler<ImportProgressEventArgs> ImportProgress;

        public void FetchData()
        {
            string where = Where.Count > 0 ? " WHERE (" + string.Join(") AND (", Where) + ")" : "";
            Rows = connection.ExecuteDataTable("SELECT ID, Status FROM t..Import_TransMain" + where + " ORDER BY ID").Rows.Cast<DataRow>()
                .Select(row => new Import_TransMain { ID = (int)row["ID"], Status = (int)row["Status"] }).ToList();
        }

        /// <summary>
        /// Each fetched row becomes a transaction (Status 1, TransMainRef set); a row that already has a
        /// transaction is skipped, and one without an existing employee or a date fails (Status -1).
        /// </summary>
        public void Import()
        {
            if (Rows == null)
                throw new FennotorImportException("Import: FetchData has not been called.");
            var progress = new ImportProgressEventArgs { RowsTotal = Rows.Count };
            foreach (Import_TransMain row in Rows)
            {
                IDictionary<string, object> values = connection.GetDict("SELECT TransMainRef, Date, (SELECT COUNT(*) FROM c..tl_employee WHERE EmployeeNumber = EmployeeRef) Employees FROM t..Import_TransMain WHERE ID = @1", row.ID);
                row.Status = 1;
                object newTransMainRef = null;
                if (values["TransMainRef"] is int transMainRef && transMainRef > 0)
                    progress.RowsSkipped++;
                else if ((int)values["Employees"] == 0 || values["Date"] == DBNull.Value)
                {
                    row.Status = -1;
                    progress.RowsFailed++;
                }
                else
                {
                    newTransMainRef = connection.GetSQL<int>("INSERT INTO t..TransMain (Date, Amount, EmployeeRef, OrderRef, Dim1, Dim2, HourActivityRef, Remark) " +
                        "SELECT Date, Amount, EmployeeRef, OrderRef, Dim1, Dim2, HourActivityRef, Remark FROM t..Import_TransMain WHERE ID = @1 RETURNING ID", row.ID);
                    progress.RowsImported++;
                }
                connection.ExecuteEx("UPDATE t..Import_TransMain SET Status = @1, TransMainRef = isnull(@2, TransMainRef) WHERE ID = @3", row.Status, newTransMainRef, row.ID);
                progress.RowsProcessed++;
                ImportProgress?.Invoke(this, progress);
            }
        }
    }
}
