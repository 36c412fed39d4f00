/*
 * Pushes employee records from the local database to the Tidsbanken REST API. DoSync first selects
 * the employee numbers edited after the previous run's LastChange. For each one it reads a detail
 * row, asks the API with a GET whether that number already exists, builds a JSON body and posts it
 * to either the update or the save endpoint. Each post yields a SyncRecordResult. The newest
 * LastEdit seen becomes the returned LastChange only if every record succeeded; otherwise the
 * starting value is returned, so the next run takes the same employees again.
 */
using Fennotor.Common.Utils.MSLog;
using Fennotor.Interop.UniV3.UserConnections;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fennotor.Sync.Tidsbanken
{
    class TidsbankenEmployeeSyncHandler : SyncHandler, IEmployeeSyncHandler
    {
        // Type definert i SetupSync.MSSync
        public override int Type { get { return (int)RegistryTypes.SyncEmployees; } }

        public TidsbankenEmployeeSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = "TidsbankenAnsattSync";
            DisplayName = "Ansattsynkronisering";
            Description = "Synkroniserer ansatt...";
        }

        protected override Fennotor.Sync.SyncRegisterResult DoSync(SyncRegisterArgs args)
        {

            string ErrorMessage = "";

            string cmdText = " SELECT em.EmployeeNumber FROM c..tl_employee em ";
            string cmdText2 = "";
            bool onlyChanged = true;
            string cmdData;
            string APIKey;
            string cmdDataJson;
            string strURL;
            DateTime lastKnowExportDT = default(DateTime);
            DateTime firstSyncDate = new DateTime(1999, 1, 1, 0, 0, 0, 0);
            List<SyncRecordResult> results = new List<SyncRecordResult>();
            SyncHandlerStatus syncStatus = SyncHandlerStatus.Ok;
            IList<Int32> EmployeeList = null;

           

            TidsbankenSyncManager sm = SyncManager as TidsbankenSyncManager;
            HelpFunctions h = new HelpFunctions();
            RestServiceClient rc = new RestServiceClient();
            // Two clients keep the lookup apart from the upload: rc2 does the GET for each
            // employee and rc does the POST, so neither call clears the other's ERROR or
            // RETURN_DATA.
            RestServiceClient rc2 = new RestServiceClient();
            APIKey = sm.SyncConnectionInfo.APIKey;
            // This is passed as QUERY_PARAMS to POST3, which adds the '?' itself.
            cmdData = "key=" + APIKey;
            strURL = sm.SyncConnectionInfo.ApiURL + "/Ansatte/Hent";
            rc2.URI = strURL;

            // Set LastSync to Latest valid date 
            DateTime syncDT = (args.LastChange.HasValue ? args.LastChange.Value : DateTime.MinValue);
            // onlyChanged is cleared when no usable LastChange exists; then no WHERE filter is
            // added and every employee is selected.
            if (syncDT < firstSyncDate)
            {
                onlyChanged = false;
                syncDT = firstSyncDate;
            }
            // lastKnowExportDT is returned as LastChange on every failure path, so it keeps the
            // run's starting point unless the whole run succeeds.
            lastKnowExportDT = syncDT;
            
            // SQL query employee entries since last export.


            if (onlyChanged)
            {
                if (cmdText2 != "") { cmdText2 = cmdText2 + " OR "; }
                // Both sides use style 121, matching the text from DateTime2CustomStringFormat.
                // The strict '>' means an employee whose LastEdit equals the stored LastChange is
                // not sent again.
                cmdText2 = cmdText2 + " (convert(datetime,em.LastEdit,121)  > Convert(DateTime,'" + h.DateTime2CustomStringFormat(syncDT) + "',121)); ";
            }
            if (cmdText2 != "") { cmdText2 = " WHERE " + cmdText2; }


           
            // Execute SQL query and store values from
            try
            {
                // If this query fails, the method returns before touching any employee and leaves
                // LastChange unchanged.
                EmployeeList = sm.Connection.GetList<Int32>((cmdText + cmdText2),"");
            }
            catch (Exception ex)
            {
                sm.MSLog.Write(MSLogType.Failure, 0, 3, "Tidsbanken: Synkronisering av ansattregister", new MSLogEntry { Description = ex.ToString() }, false);
                OnMessage("Synkronisering av ansattregister: " + ex.ToString());
                syncStatus = SyncHandlerStatus.Failed;
                ErrorMessage = ex.ToString();
                return new SyncRegisterResult() { Status = syncStatus, StatusDescription = ErrorMessage, RecordResults = results, LastChange = lastKnowExportDT };
            }

            
          
            int proc = 0;                    
            int TotalCount = EmployeeList.Count;           

            // updateLastChanged lets the first processed record seed lastReadDT, and later records
            // only raise it, so it ends as the largest LastEdit read.
            int updateLastChanged = 0;
            DateTime lastReadDT = lastKnowExportDT;
            if (TotalCount > 0)
            {
                OnMessage("Synkronisering av ansattregister starter...");
            }
            foreach (Int32 i in EmployeeList)
            {
                // ++proc makes progress 1-based, so the first employee reports 1 of TotalCount.
                OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, ++proc , TotalCount , i.ToString())));


                OnMessage("Synkroniserer ansatt " + i.ToString() + "...");

                SyncRecordResult record = new SyncRecordResult();
                try
                {
                    //Match the primary id PK for the record
                    cmdText = "SELECT TOP 1 ";


                                        cmdText += " em.EmployeeNumber EmployeeNumber ";
                                        cmdText += " ,em.PID PID ";
                                        cmdText += " ,case when em.PID is null then 'true' else 'false' end PINisNULL ";
                                        cmdText += " ,na.Name Name ";
                                        // A NULL LastEdit is replaced by the server's current
                                        // time, so such an employee pushes the next LastChange up
                                        // to about the moment of the run.
                                        cmdText += " ,convert(varchar,isnull(LastEdit,getdate()),121) LastEditString ";
                                        cmdText += " ,isnull(LastEdit,getdate()) LastEdit ";
                                        // Closed is 'true' only when empstatus is neither 1 nor -1
                                        // and the employee matched the ActiveEmployeeOnTidsbnken
                                        // join. The value is sent further down as Aktiv.
                                        cmdText += " ,case when abs(ISNULL(LNED.empstatus,0)) = 1 or ISNULL(ActiveEmployeeOnTidsbnken.Active,0) = 0 then 'false' else 'true' end Closed ";
                                         
                                        cmdText += " ,ISNULL(ph1.Phone,'') as EmployeePhone ";
                                        cmdText += " ,ISNULL(ph2.Phone,'') as EmployeeMobile ";
                                        cmdText += " ,ISNULL(cem.mailadr,'') as EmployeeEmail ";
                                        cmdText += " ,ISNULL(adr.Address,'') as EmployeeAddress ";
                                        cmdText += " ,ISNULL(adr.Address2,'') as EmployeeAddress2 ";
                                        cmdText += " ,ISNULL(adr.Postal_code,'') as EmployeePostalCode ";
                                        cmdText += " ,ISNULL(adr.City,'') as EmployeeCity ";
                                        // Style 104 yields DD.MM.YYYY, ten characters, which are
                                        // rearranged further down.
                                        cmdText += " ,ISNULL(CONVERT(varchar,em.BirthDate,104),'') as EmployeeBirthDay ";

                                        // A NULL Dim2 becomes 0, and 0 is later sent as department
                                        // 1.
                                        cmdText += " ,ISNULL(em.Dim2,0) AvdelingID ";

                                        // The LEFT joins can match several rows per employee, for
                                        // example two e-mail rows, and TOP 1 keeps just one of
                                        // them.
                                        cmdText += " FROM c..tl_employee em ";
                                        cmdText += " INNER JOIN c..c_name na on em.nameid = na.id ";
                                        cmdText += " LEFT join c..c_Phone ph1 on ph1.phonetype=150101 and ph1.NameLink=em.nameid ";
                                        cmdText += " LEFT join c..c_Phone ph2 on ph2.phonetype=150102 and ph2.NameLink=em.nameid ";
                                        cmdText += " LEFT join c..c_email cem on cem.NameLink=em.nameid ";
                                        cmdText += " LEFT join c..c_Address adr on adr.NameLink=em.nameid ";
                                        cmdText += " LEFT join y..LN_EmployeeDetails LNED on LNED.EmpNo=em.EmployeeNumber ";
                                        

                    cmdText2 = "";

                    // Without a configured list, the join marks every employee as active, so only
                    // empstatus can make Closed 'false'.
                    if (sm.SyncConnectionInfo.ActiveEmployeeOnTidsbankenList  != null && sm.SyncConnectionInfo.ActiveEmployeeOnTidsbankenList.Count > 0)
                    {
                        // With a list of 12 and 34 this emits "in (0 ,12,34))". The leading 0 lets
                        // each number be added with a comma in front, and the second parenthesis
                        // closes the subselect.
                        cmdText += "  LEFT join (select EmployeeNumber,1 as Active from c..tl_employee where employeenumber in (0 ";
                        foreach (Int32 aktivAnsattnr in sm.SyncConnectionInfo.ActiveEmployeeOnTidsbankenList)
                            cmdText2 = cmdText2 + "," + aktivAnsattnr.ToString();

                        cmdText = cmdText + cmdText2 + "))";
                    }
                    else
                        cmdText += "  LEFT join (select EmployeeNumber,1 as Active from c..tl_employee) ";

                    cmdText += " as ActiveEmployeeOnTidsbnken ON ActiveEmployeeOnTidsbnken.EmployeeNumber = em.EmployeeNumber ";
                    cmdText += " WHERE em.EmployeeNumber = @1 ";


                    IDictionary<string, object> rd = sm.Connection.GetDict(cmdText, i);

                    // Non-numeric text gives 0 here, so it is handled like a missing department.
                    int avdelingID = HelpFunctions.ConvertStringToInt(rd["AvdelingID"].ToString().Trim());
                    String telefon = rd["EmployeePhone"].ToString().Trim();
                    String mobil = rd["EmployeeMobile"].ToString().Trim();
                    String epost = rd["EmployeeEmail"].ToString().Trim();
                    // The outer Trim drops the joining space when either address line is empty.
                    String adresse = (rd["EmployeeAddress"].ToString().Trim() + " " + rd["EmployeeAddress2"].ToString().Trim()).Trim();
                    String postnr = rd["EmployeePostalCode"].ToString().Trim();
                    String poststed = rd["EmployeeCity"].ToString().Trim();

                    String fodt = rd["EmployeeBirthDay"].ToString().Trim();
                    String fodt2 = "";
                    // DD.MM.YYYY becomes YYYY-MM-DDT00:00:00 by taking characters 6-9, 3-4 and
                    // 0-1. Any other length, including an empty value, sends an empty Fodt.
                    if (fodt != "" && fodt.Length == 10)
                        fodt2 = string.Format("{0}-{1}-{2}T00:00:00", fodt.Substring(6, 4), fodt.Substring(3, 2), fodt.Substring(0, 2));


                    

                    // LastEditString is the 23-character style 121 text that DTString2DateTime2
                    // reads by offset.
                    DateTime dtLastEdit = h.DTString2DateTime2(rd["LastEditString"].ToString());

                    if (updateLastChanged == 0)
                    {
                        lastReadDT = dtLastEdit;
                        updateLastChanged = 1;
                    }
                    // lastReadDT ends as the newest LastEdit of processed records and becomes the
                    // next run's LastChange when every record went through.
                    if (dtLastEdit >= lastReadDT)
                    {
                        lastReadDT = dtLastEdit;
                    }

                    cmdDataJson = "key=" + APIKey + "&format=json";
                    rc2.URI = strURL + "/" + rd["EmployeeNumber"].ToString();

                    // This is true only after a 200 reply. A 404, a timeout or any other failure
                    // counts as "not in Tidsbanken", which picks the save endpoint and the
                    // new-employee fields below.
                    bool employeExistInTidsbanken = rc2.GET3(cmdDataJson);

                    // ======================================================================================= 
                    string navn = rd["Name"].ToString().Trim();
                    string Fornavn = "";
                    string Etternavn = "";
                    int k = 0;
                    // The name is trimmed and then split at the first space: "A B C" gives first
                    // name "A" and last name "B C". A single word becomes the first name, with an
                    // empty last name.
                    k = navn.IndexOf(" ");
                    if (k > 0)
                    {
                        Fornavn = navn.Substring(0, k).Trim();
                        Etternavn = navn.Substring(k).Trim();
                    }
                    else
                    {
                        Fornavn = navn.Trim();
                        Etternavn = "";
                    }
                    // Max char in Tidsbanken database
                    Int32 max_char_f = 40;
                    // The limit is lowered to the actual length so Substring never runs past the
                    // end: a 45-character first name is cut to 40, and a 10-character one stays
                    // whole.
                    if (Fornavn.Length < max_char_f) max_char_f = Fornavn.Length;
                    Fornavn = Fornavn.Substring(0, max_char_f);
                    Int32 max_char_e = 50;
                    if (Etternavn.Length < max_char_e) max_char_e = Etternavn.Length;
                    Etternavn = Etternavn.Substring(0, max_char_e);

                    Int32 max_char_adr = 40;
                    if (adresse.Length < max_char_adr) max_char_adr = adresse.Length;
                    adresse = adresse.Substring(0, max_char_adr);


                    //===========================================================

                    JObject jsonBody = new JObject(
                            new JProperty("Ansattnummer", int.Parse(rd["EmployeeNumber"].ToString().Trim())),
                            new JProperty("Fornavn", Fornavn),
                            new JProperty("Etternavn", Etternavn)
                                );

                    jsonBody.Add(new JProperty("TlfPrivat", telefon));
                    jsonBody.Add(new JProperty("MobilTlf", mobil));
                    jsonBody.Add(new JProperty("EpostAdresse", epost));
                    jsonBody.Add(new JProperty("Adresse", adresse));
                    jsonBody.Add(new JProperty("Postnummer", postnr));
                    jsonBody.Add(new JProperty("Poststed", poststed));

                    jsonBody.Add(new JProperty("Fodt", fodt2));


                    // A zero department, which comes from a NULL or non-numeric Dim2, is sent as
                    // 1.
                    avdelingID = (avdelingID == 0 ? 1 : avdelingID);
                    // Department and status overwrite existing Tidsbanken values only when the
                    // matching setting is on. A new employee always gets both, plus Mal.
                    if (sm.SyncConnectionInfo.UploadEmployeeDepartment || !employeExistInTidsbanken)
                        jsonBody.Add(new JProperty("AvdelingID", avdelingID.ToString()) ) ;
                    if (sm.SyncConnectionInfo.ExportEmployeeStatus || !employeExistInTidsbanken)
                        jsonBody.Add(new JProperty("Aktiv", 
                            this.String2Bool(rd["Closed"].ToString().Trim())
                            )); 
                    if (!employeExistInTidsbanken)
                        jsonBody.Add(new JProperty("Mal", 2147400000));


                    record.PK = i;

                    if (employeExistInTidsbanken)
                        rc.URI = sm.SyncConnectionInfo.ApiURL + "/Ansatte/Oppdater";
                    else
                        rc.URI = sm.SyncConnectionInfo.ApiURL + "/Ansatte/Lagre";

                    // A failed post marks the record and the run as Failed, but the loop goes on,
                    // whereas an exception stops it. Either way, LastChange is not advanced.
                    if (rc.POST3("application/json", jsonBody.ToString(), cmdData))
                    {
                        record.Status = SyncHandlerStatus.Ok;
                        record.StatusDescription = "";
                    }
                    else
                    {
                        sm.MSLog.Write(MSLogType.Failure, 0, 3, "Tidsbanken: Feil ved synkronisering av ansattregister.", new MSLogEntry { Description = rc.ERROR }, false);
                        OnMessage("Feil ved synkronisering av ansattregister.");
                        // Hvis feil skal inn i outputvindu
                        syncStatus = SyncHandlerStatus.Failed;
                        record.Status = SyncHandlerStatus.Failed;
                        record.StatusDescription = rc.ERROR;
                    }
                }
                catch (Exception ex)
                {
                    OnMessage("Feil ved synkronisering av ansattregister. " + ex.ToString());
                    sm.MSLog.Write(MSLogType.Failure, 0, 3, "Tidsbanken: Feil ved synkronisering av ansattregister", new MSLogEntry { Description = ex.ToString() }, false);

                    syncStatus = SyncHandlerStatus.Failed;
                    ErrorMessage = ex.ToString();
                    record.Status = SyncHandlerStatus.Failed;
                    // An exception stops the whole run and its record is not added; LastChange
                    // then stays where this run began, so the next run takes the same employees again.
                    break;
                }



                // Only records whose processing finished without an exception are added.
                results.Add(record);
            }
            if (TotalCount > 0)
            {
                OnMessage("Prosessering av ansattregister er fullført.");
            }
            // With no employees, lastReadDT still equals the start value. The returned LastChange
            // is then the run's start, raised to firstSyncDate when no earlier one existed.
            if (syncStatus == SyncHandlerStatus.Ok)
                lastKnowExportDT = lastReadDT;


            return new SyncRegisterResult() { Status = syncStatus, StatusDescription = ErrorMessage, RecordResults = results, LastChange = lastKnowExportDT };
        }


        /// <summary>
        /// The text is trimmed and compared without regard to case, so " TRUE " gives true and any
        /// other text gives false.
        /// </summary>
        bool String2Bool(String inStr)
        {
            if (inStr.Trim().ToLower() == "true")
                return true;
            else
                return false;
        }

    }
}
