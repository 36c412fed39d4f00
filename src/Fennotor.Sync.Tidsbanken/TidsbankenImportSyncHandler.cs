/*
 * Imports pending hour transactions from a staging table into the main transaction table, then can
 * recalculate payroll rates and invoice prices for the rows that were imported. DoSync is the
 * entry point: it checks that import is switched on, fetches Import_TransMain rows with Status 0
 * or -1 and runs TransImport on them. It then maps the imported rows to their TransMain IDs and
 * passes them as a where clause to ForceRecalculateRates and RecalculateFactura, which call
 * late-bound COM objects created by ProgID. The three count fields are shared state:
 * ti_ImportProgress writes them during Import, and DoSync reads them afterwards for its summary
 * messages.
 */
using Fennotor.Common.Utils.MSLog;
using Fennotor.Connections.USInterop;
using Fennotor.Import;
using Fennotor.Interop.UniV3.UserConnections;
using System;
using System.Collections.Generic;
using Fennotor.Import.Models;
using System.Linq;

namespace Fennotor.Sync.Tidsbanken
{
    class TidsbankenImportSyncHandler : SyncHandler, IImportSyncHandler
    {

        //import status fetch
        private int importRowsFailedCount;
        /// <summary>
        /// Each progress event overwrites these counts rather than adding to them, so after Import
        /// returns they hold the last event's totals. Nothing in this class resets them between
        /// runs.
        /// </summary>
        private int importRowsSavedCount;
        private int importRowsSkipped;

        /// <summary>
        /// Forwards the processed and total row counts to the sync progress, and copies the failed,
        /// imported and skipped counts into the fields that DoSync reads after Import.
        /// </summary>
        private void ti_ImportProgress(object sender, ImportProgressEventArgs e)
        {
            this.OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, e.RowsProcessed, e.RowsTotal, " imported record ")));
            importRowsFailedCount = e.RowsFailed;
            importRowsSavedCount = e.RowsImported;
            importRowsSkipped = e.RowsSkipped;
        }

        public override int Type
        {
            get { return (int)RegistryTypes.SyncImport; }
        }

        public TidsbankenImportSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            this.Name = "TidsbankenTimerImporter";
            this.DisplayName = "Timerimporter";
            this.Description = "Importerer timer...";

        }

        /// <summary>
        /// Returns Error only when import is disabled or an exception reaches the outer catch. A
        /// FennotorImportException from Import and any failure inside the two recalculation helpers
        /// still leave the status Ok.
        /// </summary>
        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {

            // The handler needs its manager to be a TidsbankenSyncManager. The as-cast yields null
            // otherwise, and the check below would then throw before any try block, so the
            // exception would leave DoSync.
            TidsbankenSyncManager msm = this.SyncManager as TidsbankenSyncManager;


            // When import is disabled, no rows are fetched. The run is logged as an activity and
            // reported as Error with the description "Disabled".
            if (!msm.SyncConnectionInfo.ActivateImport)
            {
                msm.MSLog.Write(MSLogType.Activity,
                    (int)LogActivityId.Unknown,
                    (int)LogCategory.Communication,
                    "Tidsbanken: Import er ikke aktivert. ");
                var emptyResultList = new List<SyncRecordResult>();
                return new SyncRegisterResult()
                {
                    Status = SyncHandlerStatus.Error,
                    StatusDescription = "Disabled",
                    RecordResults = emptyResultList,
                    LastChange = DateTime.Now,
                };
            }

            bool FakturaRecalculateActivated = false;
            // Any exception while reading this setting is treated as false, which turns invoice
            // recalculation off. LonnsartAsTimeart is read without such a guard.
            try
            {
                FakturaRecalculateActivated = msm.SyncConnectionInfo.ActivateFakturaRecalculate;
            }
            catch { FakturaRecalculateActivated = false; }
            // When this flag is true, both recalculations below are skipped, even if rows were
            // imported.
            bool PayrollActivated = msm.SyncConnectionInfo.LonnsartAsTimeart;

            
            // Stays Ok unless the outer catch replaces it.
            var status = SyncHandlerStatus.Ok;       // Assume success
            var statusDescription = "Status description";
            var results = new List<SyncRecordResult>();

            OnMessage("Transaksjonsimport v2.");

            // Comma-separated TransMain IDs of the imported rows. An empty string means there is
            // nothing to recalculate, and every later branch checks for it.
            string RecRatesTransMainIDList = "";

            try
            {
                              
                List<string> InWhere = new List<string>();
                // Only staging rows whose Status is 0 or -1 are fetched. Rows in any other state
                // are left out of this run.
                InWhere.Add("Status IN (0,-1)");

                Fennotor.Import.TransImport ti = new Fennotor.Import.TransImport(new USUniConnectionInfo(this.SyncManager.Connection.US));

                // The handler is attached to a new TransImport on each run, so it is never
                // subscribed twice, and it is in place before Import raises progress.
                ti.ImportProgress += new EventHandler<ImportProgressEventArgs>(ti_ImportProgress);

                ti.Where = InWhere;

                ti.FetchData();

                int RowsToImport = ti.Rows.Count;

                // With zero rows, no import runs and the method returns Ok with no further
                // messages.
                if (RowsToImport > 0)
                {
                    OnMessage("Timer ikke importert: " + RowsToImport.ToString());
                    

                    OnMessage("Transaksjonsimport startet.");

                    bool importFailed = false;
                    // A FennotorImportException is reported as a message only. The handler still
                    // returns OK, but recalculation and the count messages are skipped. Other
                    // exceptions go to the outer catch and set Error.
                    try
                    {
                        ti.Import();
                    }  
                    catch (FennotorImportException mie)
                    {
                        OnMessage(mie.Message);
                        importFailed = true;
                    }

                    if (!importFailed)
                    {
                        List<int> idlist = new List<int>();

                        foreach(Import_TransMain tm in ti.Rows)
                        {
                            idlist.Add(tm.ID);
                        }
                        // Because RowsToImport is above zero, the list is never empty here, so the
                        // SQL IN clause is valid. For example, rows 5, 8 and 9 give "5,8,9".
                        string ids = String.Join(",",idlist);

                        // Re-reads the staging rows from the database and keeps only those now at
                        // status 1 with a positive TransMainRef. For example, if rows 5 and 8
                        // became TransMain 101 and 102 and row 9 failed, the result is "101,102".
                        string sqlgetlist = "SELECT TransMainRef FROM t..Import_transMain WHERE ID in (" + ids + ") AND TransMainRef > 0 AND status = 1";

                        RecRatesTransMainIDList = String.Join(",", msm.Connection.GetList<int>(sqlgetlist));

                        // An empty list only adds this activity entry. The else branch below also
                        // logs that no recalculation is done.
                        if (RecRatesTransMainIDList == "") msm.MSLog.Write(MSLogType.Activity,
                                                                           (int)LogActivityId.Unknown,
                                                                           (int)LogCategory.Communication,
                                                                           "Tidsbanken: Oppdatering av lønnssats og kostnad",
                                                                           new MSLogEntry
                                                                           {
                                                                               Description = "Ingen timer in RecRatesTransMainIDList. No recalculation after import"
                                                                           });



                        // The else branch covers two cases: the payroll flag is on, or no rows
                        // were imported.
                        if (!PayrollActivated && RecRatesTransMainIDList != "")
                        {
                            msm.MSLog.Write(MSLogType.Informational,
                                        (int)LogActivityId.Unknown,
                                         (int)LogCategory.Communication,
                                        "Tidsbanken: Oppdatering av lønnssats og kostnad",
                                         new MSLogEntry
                                         {
                                             Description = "Rates are recalculated"
                                         });

                            OnMessage("TidsbankenImportSyncHandler : Rates are recalculated");
                            // The clause is passed as plain text and refers to the alias tm, e.g.
                            // " tm.id in (101,102)".
                            ForceRecalculateRates(" tm.id in (" + RecRatesTransMainIDList + ")", msm);
                        }
                        else
                        {
                            msm.MSLog.Write(MSLogType.Informational,
                                                        (int)LogActivityId.Unknown,
                                                         (int)LogCategory.Communication,
                                                        "Tidsbanken: Oppdatering av lønnssats og kostnad",
                                                         new MSLogEntry
                                                         {
                                                             Description = "No recalculation will be done"
                                                         });

                            OnMessage("TidsbankenImportSyncHandler : No rate recalculation is done");
                        }

                        // Invoice recalculation needs all three conditions and runs after the rate
                        // recalculation, for the same IDs.
                        if (!PayrollActivated && FakturaRecalculateActivated && RecRatesTransMainIDList != "")
                        {
                            RecalculateFactura(" tm.id in (" + RecRatesTransMainIDList + ")", msm);
                        }
                    

                        // These values come from the fields set by the last progress event during
                        // Import.
                        OnMessage("Antall importerte timer: " + importRowsSavedCount.ToString());
                        OnMessage("Antall  importerte timer er utelatt: " + importRowsSkipped.ToString());

                        if (importRowsFailedCount > 0)
                        {
                            OnMessage("Antall importerte timer feilet: " + importRowsFailedCount.ToString());
                        
                            // Lists each row whose in-memory Status is neither 1 nor 0, showing
                            // its ID and status code.
                            foreach(Import_TransMain import_transMain in ti.Rows)
                            {
                                if(import_transMain.Status != 1 && import_transMain.Status != 0)
                                {
                                    OnMessage(String.Format("Record Import_TransMain.ID: {0} import failed: {1}",import_transMain.ID, import_transMain.Status));
                                }
                            }
                        }
                    }


                    // Printed even when Import threw a FennotorImportException.
                    OnMessage("Transaksjonsimport ferdig.");
                }

            }
            catch (Exception ex)
            {
                // Covers exceptions from FetchData, Import (other than FennotorImportException)
                // and GetList. The short message becomes the status text, while the full exception
                // text goes to both the message stream and the log.
                status = SyncHandlerStatus.Error;
                statusDescription = ex.Message;

                OnMessage(ex.ToString());
                msm.MSLog.Write(MSLogType.Error,
                                (int)LogActivityId.Unknown,
                                (int)LogCategory.Communication,
                                "Tidsbanken ",
                                new MSLogEntry
                                {
                                    Description = ex.ToString()
                                });

            }
            


            // RecordResults is always an empty list, because nothing is ever added to results.
            return new SyncRegisterResult()
            {
                Status = status,
                StatusDescription = statusDescription,
                RecordResults = results,
                LastChange = DateTime.Now
            };
        }


        /// <summary>
        /// Creates the COM object by ProgID and drives it through dynamic, so members are resolved
        /// only at run time. It hands over the connection's US before calling RecalcPayrollRates. A
        /// false result is reported with the text from GetError. Every exception is caught and
        /// logged, including the one from CreateInstance when the ProgID is not registered and
        /// GetTypeFromProgID returns null. Failures therefore never change DoSync's status.
        /// </summary>
        private void ForceRecalculateRates(string inWhere, SyncManager sm)
        {
            try
            {
                string class_type = "BTimPayrollLib.BTimPayroll";
                Type type = System.Type.GetTypeFromProgID(class_type);

                dynamic payrollRecalcObject = Activator.CreateInstance(type);

                payrollRecalcObject.us = this.SyncManager.Connection.US;

                if (!payrollRecalcObject.RecalcPayrollRates(inWhere))
                {
                    OnMessage("Oppdatering av lønnssats og kostnad feilet: " + payrollRecalcObject.GetError());

                    sm.MSLog.Write(MSLogType.Error,
                                   (int)LogActivityId.Unknown,
                                   (int)LogCategory.Communication,
                                   "Tidsbanken: Oppdatering av lønnssats og kostnad feilet",
                                   new MSLogEntry
                                   {
                                       Description = payrollRecalcObject.GetError()
                                   });

                }
                else
                {
                    OnMessage("Oppdatering av lønnssats OK");
                    sm.MSLog.Write(MSLogType.Informational,
                                   (int)LogActivityId.Unknown,
                                   (int)LogCategory.Communication,
                                   "Tidsbanken: Oppdatering av lønnssats og kostnad OK",
                                   new MSLogEntry
                                   {
                                       Description = "Oppdatering OK"
                                   });

                }
            }
            catch (Exception ex)
            {
                OnMessage("Oppdatering av lønnssats og kostnad feilet.");
                sm.MSLog.Write(MSLogType.Error,
                                (int)LogActivityId.Unknown,
                                (int)LogCategory.Communication,
                                "Tidsbanken: Oppdatering av lønnssats og kostnad feilet:",
                                new MSLogEntry
                                {
                                    Description = ex.ToString()
                                });
            }

        }
        /// <summary>
        /// Works the same way as ForceRecalculateRates, but calls RecalcPrices and reads the error
        /// text from the m_error member. Success is not logged, and any exception is caught and
        /// logged without reaching DoSync.
        /// </summary>
        private void RecalculateFactura(string inWhere, SyncManager sm)
        {
            try
            {
                string class_type = "BTimPriceLib.BTimPrice";
                Type type = System.Type.GetTypeFromProgID(class_type);

                dynamic fakturaRecalcObject = Activator.CreateInstance(type);

                fakturaRecalcObject.us = this.SyncManager.Connection.US;

                if (!fakturaRecalcObject.RecalcPrices(inWhere))
                {
                    this.OnMessage("Beregning av faktura feilet " + fakturaRecalcObject.m_error);

                    sm.MSLog.Write(MSLogType.Error,
                                     (int)LogActivityId.Unknown,
                                     (int)LogCategory.Communication,
                                    "Tidsbanken: Bergening av timepris feilet",
                                    new MSLogEntry
                                    {
                                        Description = fakturaRecalcObject.m_error
                                    });

                }

            }
            catch (Exception ex)
            {
                OnMessage("Beregning av faktura feilet.");
                sm.MSLog.Write(MSLogType.Error,
                               (int)LogActivityId.Unknown,
                               (int)LogCategory.Communication,
                               "Tidsbanken: Bergening av timepris feilet",
                               new MSLogEntry
                               {
                                   Description = ex.ToString()
                               });

            }

        }
    }
}
