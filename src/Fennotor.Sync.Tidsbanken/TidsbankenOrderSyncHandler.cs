/*
 * Pushes changed orders from the ORDRE table to the Tidsbanken REST API, one POST per order.
 * DoSync first selects order numbers, filtered by the last sync time and, when order publishing is
 * on, by membership in Tidsbanken_Order. For each order it loads the row, works out the closed
 * flag, truncates the texts, posts a JSON body and writes the outcome back to Tidsbanken_Order.
 * The newest LastEdit seen becomes the returned LastChange only when no order failed, and an
 * exception on any one order stops the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Interop.UniV3.UserConnections.ConnectionExtensions;
using Fennotor.Sync.Tidsbanken;

namespace Fennotor.Sync.Tidsbanken
{
    /// <summary>
    /// TidsbankenSyncManager creates this handler for RegistryTypes.SyncOrders. It casts
    /// SyncManager to TidsbankenSyncManager and needs that manager's SyncConnectionInfo, Connection
    /// and MSLog to be set already.
    /// </summary>
    class TidsbankenOrderSyncHandler : SyncHandler, IProjectSyncHandler
    {
        public override int Type
        {
            // SyncOrders evaluates to 2, because the enum starts at 1 and counts up. The manager's
            // switch maps the same value back to this handler.
            get { return (int)RegistryTypes.SyncOrders; }
        }

        public TidsbankenOrderSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "TidsbankenOrdreSync";
            DisplayName = "Ordresynkronisering";
            Description = "Synkroniserer ordre...";
        }

        /// <summary>
        /// There are three outcomes: Failed with "Disabled" when order sync is switched off, Failed
        /// with the exception text when the ID query throws, and otherwise Ok unless some order
        /// fails. RecordResults holds one entry per processed order, except the order whose
        /// exception ended the loop.
        /// </summary>
        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            //initialize local variables
            string strSQL;
            string additionalSQLparams = "";
            // This is cleared below when there is no usable previous sync time, which turns the
            // run into a full upload of every order that has a project.
            bool onlyChanged = true;
            string URL;
            string APIKey;
            string Key;
            string errorMessage = "";
            // Floor for the sync time. Any missing or earlier LastChange is raised to this value,
            // and that also marks the run as a full upload.
            DateTime DefaultLastChangeDate = new DateTime(1999, 1, 1, 0, 0, 0, 0);
            List<SyncRecordResult> resultList = new List<SyncRecordResult>();
            SyncHandlerStatus syncHandlerStatus = SyncHandlerStatus.Ok;
            IList<int> unikeIDList = null;
            DateTime lastChangeDate;

            //Retrieving info from environmens... - Return if synchronisationrule is not active (deactivated)
            var tidsbankenSyncManager = SyncManager as TidsbankenSyncManager;
            // This check runs before any query or REST call, so a disabled handler touches neither
            // the database nor the API. It returns the floor date as LastChange.
            if (tidsbankenSyncManager.SyncConnectionInfo.DeactivateOrdersSynchronization)
            {
                OnMessage("Handler deaktivert!");

                return new SyncRegisterResult()
                {
                    Status = SyncHandlerStatus.Failed,
                    StatusDescription = "Disabled",
                    RecordResults = new List<SyncRecordResult>(),
                    LastChange = DefaultLastChangeDate
                };
            }

            HelpFunctions hlpFcn = new HelpFunctions();
            RestServiceClient restClient = new RestServiceClient();
            
            // The endpoint is the configured base URL joined to a path with a leading slash, so a
            // base URL that ends in a slash gives a doubled slash.
            URL = tidsbankenSyncManager.SyncConnectionInfo.ApiURL + "/Prosjektlinjer/LagreEllerOppdaterFennotor";
            APIKey = tidsbankenSyncManager.SyncConnectionInfo.APIKey;
            // The API key is built once as the text "key=" followed by the key. Every POST3 call
            // below uses it.
            Key = "key=" + APIKey;
            restClient.URI = URL;

            //Handle lastChangeDate...
            /******************************************************************/
            lastChangeDate = args.LastChange ?? DateTime.MinValue;

            // A null LastChange becomes DateTime.MinValue and so always lands here, as does any
            // value earlier than the floor.
            if (lastChangeDate < DefaultLastChangeDate)
            {
                onlyChanged = false;
                lastChangeDate = DefaultLastChangeDate;
            }
            /*******************************************************************/

            //Main script
            strSQL = " SELECT o.Ordrenr FROM c..ORDRE o ";  // Order we want Project data for

            if (onlyChanged)
            {
                if (additionalSQLparams != "")
                {
                    additionalSQLparams += " OR ";
                }
                // SQL Server parses the output of DateTime2CustomStringFormat with style 121
                // (yyyy-mm-dd hh:mi:ss.mmm), so that helper must keep this format. Only orders
                // edited strictly after lastChangeDate pass.
                additionalSQLparams = additionalSQLparams + " (convert(datetime,o.LastEdit,121)  > Convert(DateTime,'" + hlpFcn.DateTime2CustomStringFormat(lastChangeDate) + "',121)) ";
            }

            //Customer specific param
            if (tidsbankenSyncManager.SyncConnectionInfo.ActivateOrderPublishing)
            {
                if (additionalSQLparams != "")
                {
                    additionalSQLparams += " AND ";
                }

                // With publishing on, only orders registered in Tidsbanken_Order are considered,
                // and their edit time still has to pass the filter above on incremental runs.
                additionalSQLparams += " o.Ordrenr IN (select tor.OrderRef FROM t..Tidsbanken_Order tor ) ";
            }


            if (additionalSQLparams != "")
            {
                additionalSQLparams = " (" + additionalSQLparams + ")  and ";
            }
            // The optional filters are grouped and then ANDed with the project check. With both
            // filters on, the clause reads WHERE ((edited after) AND (in Tidsbanken_Order)) and
            // isnull(o.Dim1,0) > 0. With neither, it is just WHERE isnull(o.Dim1,0) > 0, so orders
            // without a project number in Dim1 are never sent.
            additionalSQLparams = " WHERE " + additionalSQLparams + " isnull(o.Dim1,0) > 0 ";

            try
            {

                // If this query fails, the run ends as Failed with the exception text and the
                // unchanged lastChangeDate, before any order is posted.
                unikeIDList = tidsbankenSyncManager.Connection.GetList<int>(strSQL + additionalSQLparams, "");
            }
            catch (Exception ex)
            {
                tidsbankenSyncManager.MSLog.Write(MSLogType.Error, 0, 3, "Tidsbanken: Feil ved synkronisering av ordre",
                        new MSLogEntry() { Description = ex.ToString() },
                        false);

                OnMessage("Feil ved synkronisering av ordre: " + ex.ToString());
                syncHandlerStatus = SyncHandlerStatus.Failed;
                errorMessage = ex.ToString();
                return new SyncRegisterResult()
                {
                    Status = syncHandlerStatus,
                    StatusDescription = errorMessage,
                    RecordResults = resultList,
                    LastChange = lastChangeDate
                };
            }

            int ProgressCount = 0;
            // TotalCount feeds the progress events. ProgressCount is pre-incremented, so the first
            // order reports 1 of TotalCount.
            int TotalCount = unikeIDList.Count;

            // With no matching orders nothing is posted, and the returned LastChange is the
            // incoming value or the floor.
            if (unikeIDList.Count > 0)
            {
                int updateLastChanged = 0;
                DateTime lastChangeDatetemp = lastChangeDate;
                OnMessage("Ordreopplastning startet.");

                foreach (int ordrenr in unikeIDList)
                {
                    OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, ++ProgressCount, TotalCount, ordrenr.ToString())));
                    OnMessage("Prosesserer ordre " + ordrenr.ToString() + "...");
                    SyncRecordResult record = new SyncRecordResult();
                    record.PK = ordrenr;
                    bool success = true;
                    string MSG = "";

                    try
                    {
                        strSQL = "SELECT TOP 1 Ordrenr";
                        strSQL += " ,isnull(Dim1,0) Dim1 ";
                        strSQL += " ,convert(varchar,isnull(LastEdit,getdate()),121) LastEditString";
                        strSQL += " ,isnull(LastEdit,getdate()) LastEdit";
                        strSQL += " ,isnull(Kommentarer,'') Kommentarer";
                        strSQL += " ,isnull(Fritekst,'') Fritekst";
                        strSQL += " ,case when isnull(ms_avsluttet,0) = 0 then 'false' else 'true' end ms_avsluttet ";

                        //Special customer param
                        strSQL += " ,isnull((select top 1 abs(isnull(tor.SyncActive,0)) FROM t..Tidsbanken_Order tor WHERE tor.OrderRef = Ordrenr ),0) ActiveSync";
                        // Every column is wrapped in isnull, so each value below can be turned
                        // into a string. A missing LastEdit reads as the current server time, and
                        // ms_avsluttet becomes the text "true" or "false". ActiveSync is the
                        // absolute SyncActive of the order's Tidsbanken_Order row, or 0 when that
                        // row does not exist.
                        strSQL += " FROM c..ORDRE WHERE Ordrenr = @1 ";

                        //Specific data for this case...
                        var item = tidsbankenSyncManager.Connection.GetDict(strSQL, ordrenr);
                        // A null row skips the posting and the write-back. The record, which then
                        // carries only its PK, is still added to the results.
                        if (item != null)
                        {

                            /****** Handle correct lastChangeDate for next syncrun ******/
                            DateTime lastChangeDate_temp = hlpFcn.DTString2DateTime2(item["LastEditString"].ToString());

                            // The first row read seeds lastChangeDatetemp, and later rows can only
                            // raise it, so it ends as the latest LastEdit processed. For example,
                            // rows edited at t2, t1, t3 with t1 < t2 < t3 leave it at t2, then t2,
                            // then t3.
                            if (updateLastChanged == 0)
                            {
                                lastChangeDatetemp = lastChangeDate_temp;
                                updateLastChanged = 1;
                            }
                            if (lastChangeDate_temp >= lastChangeDatetemp)
                            {
                                lastChangeDatetemp = lastChangeDate_temp;
                            }
                            /**********************************************************/

                            if (success)
                            {
                                string tempKommentarer = item["Kommentarer"].ToString().Trim();
                                string tempFritekst = item["Fritekst"].ToString().Trim();

                                //Special customer
                                bool avsluttet = false;
                                // With publishing on, an order counts as closed when ms_avsluttet
                                // is true, when its ActiveSync is 0, or when Tidsbanken_Order
                                // holds ActiveInTids = 0 for it. Without publishing, ms_avsluttet
                                // alone decides.
                                if (tidsbankenSyncManager.SyncConnectionInfo.ActivateOrderPublishing)
                                {
                                    if (String2Bool(item["ms_avsluttet"].ToString().Trim()) == false)
                                    {
                                        if (item["ActiveSync"].ToString().Trim() == "0")
                                        {
                                            avsluttet = true;
                                        }
                                        else
                                        {
                                            avsluttet = false;
                                        }

                                        string strSQL_tids = "SELECT ISNULL(ActiveInTids,1) from t..Tidsbanken_Order WHERE OrderRef=@1";
                                        // ISNULL turns a NULL ActiveInTids into 1, so only a
                                        // stored 0 closes the order here. This lookup runs only
                                        // for orders that ORDRE does not already mark as closed.
                                        if (tidsbankenSyncManager.Connection.GetSQLDefault<short>(strSQL_tids, 1, ordrenr) == 0)
                                        {
                                            avsluttet = true;
                                        }
                                    }
                                    else
                                    {
                                        avsluttet = true;
                                    }

                                }
                                else
                                {
                                    avsluttet = String2Bool(item["ms_avsluttet"].ToString().Trim());
                                }

                                // An empty comment falls back to the free text. That text then
                                // serves as the section name, truncated below to 78 characters,
                                // and also as the note.
                                if (tempKommentarer == "")
                                {
                                    tempKommentarer = tempFritekst;
                                }


                                //Cut message if too long - specific requirement for the WebService
                                int Kommentarer_len = 78;
                                // Kommentarer_len ends as the smaller of 78 and the text length,
                                // so Substring never runs past the end. A 100-character comment
                                // keeps its first 78 characters; a 30-character one stays whole.
                                if (tempKommentarer.Length < Kommentarer_len)
                                {
                                    Kommentarer_len = tempKommentarer.Length;
                                }

                                tempKommentarer = tempKommentarer.Substring(0, Kommentarer_len);

                                // The note gets the same clamp with a much larger cap, so any text
                                // shorter than the cap passes unchanged.
                                int Fritekst_len = 536870910;
                                if (tempFritekst.Length < Fritekst_len)
                                {
                                    Fritekst_len = tempFritekst.Length;
                                }

                                tempFritekst = tempFritekst.Substring(0, Fritekst_len);


                                // OppgaveNr takes the project number from Dim1 and AvsnittsNr
                                // takes the order number. Avsluttet goes out as a JSON boolean,
                                // not as text.
                                dynamic jsonBody = new Newtonsoft.Json.Linq.JObject(new Newtonsoft.Json.Linq.JProperty("OppgaveNr" , item["Dim1"].ToString().Trim()),
                                    new Newtonsoft.Json.Linq.JProperty("AvsnittsNr",           item["Ordrenr"].ToString().Trim()),
                                    new Newtonsoft.Json.Linq.JProperty("AvsnittNavn",          tempKommentarer),
                                    new Newtonsoft.Json.Linq.JProperty("AvsnittNotat",         tempFritekst),
                                    new Newtonsoft.Json.Linq.JProperty("Avsluttet",            avsluttet)
                                );

                                string UpdateDate = "";
                                string tempLastEdit = item["LastEditString"].ToString();
                                // A style-121 string is 23 characters long (yyyy-mm-dd
                                // hh:mi:ss.mmm). The substrings at offsets 0, 5, 8, 11, 14 and 17
                                // rebuild it as yyyy-mm-ddThh:mi:ss, dropping the milliseconds.
                                // Any other length sends SistEndretDato as an empty string.
                                if (tempLastEdit != "" && tempLastEdit.Length == 23)
                                {
                                    UpdateDate = string.Format("{0}-{1}-{2}T{3}:{4}:{5}",
                                        tempLastEdit.Substring(0, 4),
                                        tempLastEdit.Substring(5, 2),
                                        tempLastEdit.Substring(8, 2),
                                        tempLastEdit.Substring(11, 2),
                                        tempLastEdit.Substring(14, 2),
                                        tempLastEdit.Substring(17, 2));
                                }
                                jsonBody.Add(new Newtonsoft.Json.Linq.JProperty("SistEndretDato", UpdateDate));

                                // When POST3 returns false, the client's ERROR text is logged
                                // together with the JSON body that was sent.
                                bool posted = restClient.POST3("application/json", jsonBody.ToString(), Key);

                                if (!posted)
                                {

                                    MSG = MSG + restClient.ERROR;

                                    success = false;
                                    tidsbankenSyncManager.MSLog.Write(MSLogType.Error, 0, 3, "Tidsbanken: Feil ved synkronisering av ordre",
                                        new MSLogEntry() { Description = restClient.ERROR + jsonBody.ToString() },
                                        false);
                                }
                            }

                            if (success)
                            {
                                OnMessage("Synkronisering av ordre fullført.");
                                record.Status = SyncHandlerStatus.Ok;
                                record.StatusDescription = "";
                            }
                            else
                            {
                                // A failed post is logged a second time here and marks the whole
                                // run Failed, but the loop continues with the next order.
                                tidsbankenSyncManager.MSLog.Write(MSLogType.Error, 0, 3, "Tidsbanken: Feil ved synkronisering av ordre",
                                        new MSLogEntry() { Description = MSG },
                                        false);

                                OnMessage("Feil ved synkronisering av ordre. " + MSG);
                                syncHandlerStatus = SyncHandlerStatus.Failed;
                                record.Status = SyncHandlerStatus.Failed;
                                record.StatusDescription = "Prosesserer ordre failed " + MSG;
                            }

                            // The outcome is stored per order through UpdateOrInsert, keyed by
                            // OrderRef. SyncActive is written back exactly as it was read, so this
                            // step records the status and date without changing that flag.
                            Dictionary<string, object> cols = new Dictionary<string, object>
                            {
                                { "SyncStatus", (record.Status == SyncHandlerStatus.Ok ? "OK" : "Failed")},
                                { "SyncActive", item["ActiveSync"].ToString().Trim()},
                                { "SyncDate", DateTime.Now }
                            };

                            tidsbankenSyncManager.Connection.UpdateOrInsert("t..Tidsbanken_Order", "OrderRef", ordrenr, cols);
                        }
                    }

                    catch (Exception ex)
                    {
                        // Any exception, whether from the row query, the ActiveInTids lookup, the
                        // post or the write-back, marks the run Failed and breaks out of the loop.
                        // The remaining orders are not processed, and this record is not added to
                        // the results.
                        tidsbankenSyncManager.MSLog.Write(MSLogType.Error, 0, 3, "Tidsbanken: Feil ved synkronisering av ordre",
                                new MSLogEntry() { Description = ex.ToString() },
                                false);

                        OnMessage("Feil ved synkronisering av ordre. " + ex.ToString());
                        syncHandlerStatus = SyncHandlerStatus.Failed;
                        errorMessage = ex.ToString();

                        record.Status = SyncHandlerStatus.Failed;
                        break;
                    }

                    resultList.Add(record);
                }

                OnMessage("Ordreopplastning ferdig.");
                // Only a run with no failure advances LastChange to the newest edit seen.
                // Otherwise the starting value is returned, so the same orders are still newer
                // than the returned LastChange.
                if (syncHandlerStatus == SyncHandlerStatus.Ok)
                    lastChangeDate = lastChangeDatetemp;

            }

            return new SyncRegisterResult()
            {
                Status = syncHandlerStatus,
                StatusDescription = errorMessage,
                RecordResults = resultList,
                LastChange = lastChangeDate
            };
        }

        /// <summary>
        /// Comparison ignores case and surrounding spaces: " True " gives true, while "1", "" or
        /// any other text gives false.
        /// </summary>
        private bool String2Bool(string inStr)
        {
            if (inStr.Trim().ToLower() == "true")
                return true;
            else
                return false;
        }
    }
}
