/*
 * Pushes projects, stored as Dimensjon rows of DimType 1, to the Tidsbanken project endpoint, one
 * POST per project. Before selecting, DoSync raises Dimensjon.LastEdit from linked contracts and
 * orders, so changes there make the project count as changed. It then selects project numbers by
 * edit time and, with order publishing on, by whether the project has an order in
 * Tidsbanken_Order. Each project row is loaded, with optional responsible and department columns,
 * turned into JSON and posted. The newest LastEdit processed becomes the returned LastChange only
 * when nothing failed, and an exception on any one project stops the loop.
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
    class TidsbankenProjectSyncHandler : SyncHandler, IProjectSyncHandler
    {
        public override int Type
        {
            // SyncProjects is 1, the enum's first value.
            get { return (int)RegistryTypes.SyncProjects; }
        }

        public TidsbankenProjectSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "TidsbankenProsjektSync";
            DisplayName = "Prosjektsynkronisering";
            Description = "Synkroniserer prosjekt!";
        }

        /// <summary>
        /// There is no deactivation check here. Exceptions are handled at three levels: the ID
        /// query and each project have their own handlers, and anything else, including a failure
        /// in the contract update below, reaches the final catch, which returns a
        /// SyncRegisterResult with every property at its default.
        /// </summary>
        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            try
            {
                //initialize local variables
                string strSQL;
                string additionalSQLparams = "";
                bool onlyChanged = true;
                string URL;
                string APIKey;
                string Key;
                string errorMessage = "";
                DateTime DefaultLastChangeDate = new DateTime(1999, 1, 1, 0, 0, 0, 0);
                List<SyncRecordResult> resultList = new List<SyncRecordResult>();
                SyncHandlerStatus syncHandlerStatus = SyncHandlerStatus.Ok;
                IList<int> unikeIDList = null;
                DateTime lastChangeDate;

                var tidsbankenSyncManager = SyncManager as TidsbankenSyncManager;


                HelpFunctions hlpFcn = new HelpFunctions();
                RestServiceClient restClient = new RestServiceClient();

                URL = tidsbankenSyncManager.SyncConnectionInfo.ApiURL + "/Prosjekter/LagreEllerOppdater";
                APIKey = tidsbankenSyncManager.SyncConnectionInfo.APIKey;
                Key = "key=" + APIKey;
                restClient.URI = URL;

                //Handle lastChangeDate...
                /******************************************************************/
                lastChangeDate = args.LastChange ?? DateTime.MinValue;

                // A null LastChange arrives here as DateTime.MinValue, so it always triggers a
                // full run starting from the floor date.
                if (lastChangeDate < DefaultLastChangeDate)
                {
                    onlyChanged = false;
                    lastChangeDate = DefaultLastChangeDate;
                }
                /*******************************************************************/

                if ((tidsbankenSyncManager.SyncConnectionInfo.UploadProjectResponsable || tidsbankenSyncManager.SyncConnectionInfo.UploadProjectDepartment) && onlyChanged)
                {
                    // This runs only on incremental runs with responsible or department upload
                    // switched on. Contracts whose LastEdit is after lastChangeDate copy it onto
                    // the Dimensjon row where DimTall equals OrderContract.ID. That project is
                    // then selected below, and its responsible or department is sent again.
                    string sqlupdate = " UPDATE y..Dimensjon SET  Dimensjon.LastEdit = OrderContract.LastEdit " +
                        " FROM  y..Dimensjon " +
                        " INNER JOIN  c..OrderContract " +
                        " ON  Dimensjon.DimTall = OrderContract.ID " +
                        " WHERE  Dimensjon.DimType = 1 " +
                        " AND  (convert(datetime,OrderContract.LastEdit,121)  > Convert(DateTime,'" + hlpFcn.DateTime2CustomStringFormat(lastChangeDate) + "',121)) ";

                    tidsbankenSyncManager.Connection.ExecuteEx(sqlupdate);
                }

                try
                {
                    // Raises each project's LastEdit to the latest LastEdit among orders whose
                    // Dim1 points to it, and never lowers it; projects without orders compare
                    // against NULL and stay unchanged. This runs on full runs too, and a failure
                    // only produces a message, so the sync continues.
                    string sqlupdate2 = "update y..Dimensjon SET\r\n                                LastEdit = (select max(lastedit) from c..ordre o1 where o1.dim1 = dimtall)\r\n                                where DimType = 1\r\n                                and lastedit< (select max(lastedit) from c..ordre o1 where o1.dim1 = dimtall)";
                    tidsbankenSyncManager.Connection.ExecuteEx(sqlupdate2);

                }
                catch (Exception)
                {
                    OnMessage("Order - updating lastedit for the project failed");
                }

                //Main script
                strSQL = " SELECT p.DimTall FROM y..Dimensjon p ";  // Order we want Project data for

                if (onlyChanged)
                {
                    if (additionalSQLparams != "")
                    {
                        additionalSQLparams += " OR ";
                    }
                    // Uses the same style-121 comparison as the order handler: only projects
                    // edited strictly after lastChangeDate pass.
                    additionalSQLparams = additionalSQLparams + " (convert(datetime,p.LastEdit,121)  > Convert(DateTime,'" + hlpFcn.DateTime2CustomStringFormat(lastChangeDate) + "',121)) ";
                }

                //customer specific
                if (tidsbankenSyncManager.SyncConnectionInfo.ActivateOrderPublishing)
                {
                    if (additionalSQLparams != "")
                    {
                        additionalSQLparams += " AND ";
                    }
                    // With publishing on, only projects that have at least one order registered in
                    // Tidsbanken_Order are taken.
                    additionalSQLparams += " p.DimTall IN (select o.Dim1 FROM c..ORDRE o inner join t..Tidsbanken_Order tor on tor.OrderRef = o.Ordrenr ) ";
                }


                if (additionalSQLparams != "")
                {
                    additionalSQLparams += " AND ";
                }
                // The DimType filter is always appended, so the WHERE prefix below is always
                // added. An incremental run with publishing gives WHERE (edited after) AND
                // p.DimTall IN (...) AND p.DimType = 1; a full run without publishing gives just
                // WHERE p.DimType = 1.
                additionalSQLparams += " p.DimType = 1 ";

                if (additionalSQLparams != "")
                {
                    additionalSQLparams = " WHERE " + additionalSQLparams;
                }

                try
                {

                    // If this query fails, the handler returns Failed with the exception text and
                    // the unchanged lastChangeDate, before anything is posted.
                    unikeIDList = tidsbankenSyncManager.Connection.GetList<int>(strSQL + additionalSQLparams, "");
                }
                catch (Exception ex)
                {
                    tidsbankenSyncManager.MSLog.Write(MSLogType.Error, 0, 3, "Tidsbanken: Feil ved synkronisering av prosjekt",
                        new MSLogEntry() { Description = ex.ToString() },
                        false);

                    OnMessage("Feil ved synkronisering av prosjekt. " + ex.ToString());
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
                int TotalCount = unikeIDList.Count;

                int updateLastChanged = 0;
                DateTime lastChangeDatetemp = lastChangeDate;

                // The start and end messages appear only when there is something to sync. An empty
                // list returns Ok with the incoming LastChange or the floor.
                if (TotalCount > 0)
                {
                    OnMessage("Synkronisering av prosjekt starter...");
                }
                foreach (int prosjektnr in unikeIDList)
                {
                    OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, ++ProgressCount, TotalCount, prosjektnr.ToString())));
                    OnMessage("Prosesserer prosjekt " + prosjektnr.ToString() + "...");
                    SyncRecordResult record = new SyncRecordResult();
                    try
                    {
                        // ActiveSync is 1 when any order on this project has a Tidsbanken_Order
                        // row whose absolute SyncActive is 1, and 0 otherwise. SystemStatus is the
                        // text "true" or "false", taken from Ended.
                        strSQL = "SELECT TOP 1 DimTall ID\r\n" +
                                            "                                            ,Navn Name\r\n" +
                                            "                                            ,Notat Description\r\n" +
                                            "                                            ,convert(varchar,isnull(LastEdit,getdate()),121) LastEditString\r\n" +
                                            "                                            ,isnull(LastEdit,getdate()) LastEdit\r\n" +
                                            "                                            ,case when abs(isnull(Ended,0)) = 0 then 'false' else 'true' end SystemStatus\r\n" +
                                            "                                            ,isnull(( Select top 1 1 FROM c..ORDRE o inner join t..Tidsbanken_Order tor on tor.OrderRef = o.Ordrenr where o.Dim1 = DimTall and abs(isnull(tor.SyncActive,0)) = 1  ),0) ActiveSync ";

                        // The JSON step below reads ProjectResponsible and ProjectDepartment under
                        // these same two flags, so the checks here and there must stay in step.
                        if (tidsbankenSyncManager.SyncConnectionInfo.UploadProjectResponsable)
                        {
                            // Responsible is the Ansatt_nr of the Selger row linked through
                            // OrderContract.Responsible, or 0 when no such row exists.
                            strSQL += " ,isnull((select top 1 isnull(s.Ansatt_nr,0) from c..Selger s inner join c..OrderContract oc on oc.Responsible = s.nr where oc.id = DimTall ),0) ProjectResponsible ";
                        }
                        if (tidsbankenSyncManager.SyncConnectionInfo.UploadProjectDepartment)
                        {
                            strSQL += " ,isnull((select top 1 oc.dim2 from c..OrderContract oc where oc.id = DimTall ),0) ProjectDepartment ";
                        }
                        strSQL += " FROM y..Dimensjon WHERE DimTall = @1 and DimType = 1 ";

                        // A null result here throws on the next line. The catch below turns that
                        // into a Failed run and stops the loop.
                        var item = tidsbankenSyncManager.Connection.GetDict(strSQL, prosjektnr);


                        /****** Handle correct lastChangeDate for next syncrun ******/
                        DateTime lastChangeDate_temp = hlpFcn.DTString2DateTime2(item["LastEditString"].ToString());

                        // Seeded from the first project read and only raised afterwards, so it
                        // ends as the latest LastEdit processed. For example, t2, t1, t3 with t1 <
                        // t2 < t3 ends at t3.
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

                        string tempName = item["Name"].ToString().Trim();
                        string tempDescription = item["Description"].ToString().Trim();

                        //Special customer
                        bool avsluttet = false;
                        // With publishing on, a project counts as done when Ended is set or when
                        // none of its orders is active in Tidsbanken_Order. Without publishing,
                        // Ended alone decides.
                        if (tidsbankenSyncManager.SyncConnectionInfo.ActivateOrderPublishing)
                        {
                            if (String2Bool(item["SystemStatus"].ToString().Trim()) == false)
                            {
                                if (item["ActiveSync"].ToString().Trim() == "0")
                                {
                                    avsluttet = true;
                                }
                                else
                                {
                                    avsluttet = false;
                                }
                            }
                            else
                            {
                                avsluttet = true;
                            }

                        }
                        else
                        {
                            avsluttet = String2Bool(item["SystemStatus"].ToString().Trim());
                        }

                        //Cut message if too long - specific requirement for the WebService
                        int Name_len = 80;
                        // Name_len becomes the smaller of 80 and the name length. A 95-character
                        // name is cut to 80 characters; a 20-character name is kept whole.
                        if (tempName.Length < Name_len)
                        {
                            Name_len = tempName.Length;
                        }

                        tempName = tempName.Substring(0, Name_len);

                        // The description gets the same clamp with a far larger cap, so shorter
                        // text passes unchanged.
                        int Description_len = 536870910;
                        if (tempDescription.Length < Description_len)
                        {
                            Description_len = tempDescription.Length;
                        }

                        tempDescription = tempDescription.Substring(0, Description_len);


                        // OppgaveNr is the project number, the same value the order handler sends
                        // as OppgaveNr from Dim1. Utfort carries the done flag as a JSON boolean.
                        dynamic jsonBody = new Newtonsoft.Json.Linq.JObject(new Newtonsoft.Json.Linq.JProperty("OppgaveNr",     item["ID"].ToString().Trim()),
                                new Newtonsoft.Json.Linq.JProperty("Oppgavenavn",       tempName),
                                new Newtonsoft.Json.Linq.JProperty("OppgaveNotat",      tempDescription),
                                new Newtonsoft.Json.Linq.JProperty("Utfort",            avsluttet)
                            );



                        // Ansvarlig and Avdeling are sent as text, and they are "0" when the
                        // lookup found nothing.
                        if (tidsbankenSyncManager.SyncConnectionInfo.UploadProjectResponsable)
                        {
                            jsonBody.Add(new Newtonsoft.Json.Linq.JProperty("Ansvarlig", item["ProjectResponsible"].ToString().Trim()));
                        }
                        if (tidsbankenSyncManager.SyncConnectionInfo.UploadProjectDepartment)
                        {
                            jsonBody.Add(new Newtonsoft.Json.Linq.JProperty("Avdeling", item["ProjectDepartment"].ToString().Trim()));
                        }





                        record.PK = prosjektnr;

                        // A failed post marks the run Failed and logs the client's ERROR text, but
                        // the loop goes on. No status is written back to any table for projects.
                        bool posted = restClient.POST3("application/json", jsonBody.ToString(), Key);
                        if (!posted)
                        {
                            OnMessage("Feil ved synkronisering av prosjekt");
                            syncHandlerStatus = SyncHandlerStatus.Failed;
                            record.Status = SyncHandlerStatus.Failed;
                            record.StatusDescription = restClient.ERROR;
                            tidsbankenSyncManager.MSLog.Write(MSLogType.Error, 0, 3, "Tidsbanken: Feil ved synkronisering av prosjekt",
                                new MSLogEntry() { Description = restClient.ERROR },
                                false);

                        }
                        else
                        {
                            record.Status = SyncHandlerStatus.Ok;
                            record.StatusDescription = "";
                        }

                    }

                    catch (Exception ex)
                    {
                        // Logs the error and stops the loop. This record is not added to the
                        // results, and the remaining projects are skipped.
                        tidsbankenSyncManager.MSLog.Write(MSLogType.Error, 0, 3, "Tidsbanken: Feil ved synkronisering av prosjekt",
                            new MSLogEntry() { Description = ex.ToString() },
                            false);

                        OnMessage("Feil ved synkronisering av prosjekt. \n\n" + ex.ToString());
                        syncHandlerStatus = SyncHandlerStatus.Failed;
                        errorMessage = ex.ToString();

                        record.Status = SyncHandlerStatus.Failed;
                        break;
                    }

                    resultList.Add(record);
                }

                if (TotalCount > 0) { OnMessage("Synkronisering av prosjekt er fullført."); }
                // LastChange moves to the newest edit seen only when nothing failed. Otherwise the
                // starting value is returned.
                if (syncHandlerStatus == SyncHandlerStatus.Ok)
                    lastChangeDate = lastChangeDatetemp;

                return new SyncRegisterResult()
                {
                    Status = syncHandlerStatus,
                    StatusDescription = errorMessage,
                    RecordResults = resultList,
                    LastChange = lastChangeDate

                };
            }
            catch (Exception ex)
            {
                // Only the exception message is reported. The returned result carries no status,
                // records or LastChange.
                OnMessage("DoSync project \n " + ex.Message);

                return new SyncRegisterResult()
                {

                };
            }
        }
        /// <summary>
        /// Parses the same way as in the order handler: only "true", in any case and with spaces
        /// trimmed, gives true.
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
