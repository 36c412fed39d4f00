/*
 * Pulls approved, not yet exported hour registrations from the Tidsbanken REST API as a JSON array
 * and imports each one into the import tables through one T-SQL batch per record. Each batch runs
 * inside its own database transaction. After the insert, a POST flags the registration as exported
 * in Tidsbanken. The transaction is committed only when both the insert and the POST succeed, and
 * is rolled back otherwise. When salary types are not used as hour types, the record's salary type
 * must first resolve to a payroll ID, which adds a payroll import line to the same batch.
 * Per-record outcomes are collected, while the overall status fails only when the fetch fails or
 * an exception escapes.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Sync;

namespace Fennotor.Sync.Tidsbanken
{
  class TidsbankenHourSyncHandler : SyncHandler, IProjectSyncHandler
  {
    public override int Type { get { return (int)RegistryTypes.SyncHour; } }

    public TidsbankenHourSyncHandler(ISyncManager syncManager) : base(syncManager)
    {
      Name = "TidsbankenTidSync";
      DisplayName = "Tidsynkronisering";

      Description = "Synkroniserer timer...";
    }

    /// <summary>
    /// Returns Status none even when individual records fail, since those failures appear only in
    /// RecordResults. LastChange is the time taken just before the fetch.
    /// </summary>
    protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
    {
      string exceptionText = "";
      string sqlCode = "";
      string amdStoringsKode;
      string baseURL_get;
      string baseURL_save;
      string baseDataUrl_get;
      string baseDataUrl_save;
      string apiKey;
      bool lbLonnsartAsTimeart;
      bool lbImportSuccesfull = false;

      string sRecordId = "";
      DateTime result;
      List<SyncRecordResult> recResults = new List<SyncRecordResult>();
      SyncHandlerStatus syncStatus = SyncHandlerStatus.none;

      // The as cast yields null for any other manager type, and the dereferences below would then
      // throw outside the try block.
      TidsbankenSyncManager tmpSM = this.SyncManager as TidsbankenSyncManager;
      HelpFunctions oHelp = new HelpFunctions();

      RestServiceClient objGetClient = new RestServiceClient();
      RestServiceClient objSaveClient = new RestServiceClient();

      Newtonsoft.Json.Linq.JArray timeInObject = null;

      // init vaiables..........................

      baseURL_get = tmpSM.SyncConnectionInfo.ApiURL + @"/Eksporter/Finn";
      baseURL_save = tmpSM.SyncConnectionInfo.ApiURL + @"/Eksporter/LagreEllerOppdater";

      apiKey = tmpSM.SyncConnectionInfo.APIKey;
      lbLonnsartAsTimeart = tmpSM.SyncConnectionInfo.LonnsartAsTimeart;

      // The filter fetches only approved, unexported entries. Setting Eksportert to true after a
      // successful import keeps a registration out of later runs, while a failed one is fetched
      // again.
      baseDataUrl_get = @"$filter=Eksportert eq false and Godkjent eq true&format=json&key=" + apiKey;
      baseDataUrl_save = @"key=" + apiKey;

      // ..............................................

      result = DateTime.Now;

      // Connect to tidsbanken and get json-array.......
      objGetClient.URI = baseURL_get;
      objSaveClient.URI = baseURL_save;

      // A failed GET marks the whole sync Failed and returns with no record results.
      if (!objGetClient.GET3(baseDataUrl_get))
      {

        tmpSM.MSLog.Write(MSLogType.Detailed, 0, 3, @"Tidsbanken: Feil ved synkronisering av timer.", new MSLogEntry() { Description = objGetClient.ERROR }, false);
        OnMessage(@"Feil ved synkronisering av timer. " + objGetClient.ERROR);
        syncStatus = SyncHandlerStatus.Failed;
        exceptionText = objGetClient.ERROR;
      }
      else
      {
        try
        {

          // A body that is not a JSON array throws here and lands in the catch below. Any failure
          // there stops the remaining records, but records already committed stay committed.
          timeInObject = Newtonsoft.Json.Linq.JArray.Parse(objGetClient.RETURN_DATA);

          if (timeInObject != null)
          {
            string error;
            bool bLoopNext;

            int lCount = 0;
            int tot = timeInObject.Count;

            if (tot > 0) OnMessage(@"Import av timer startet.");

            foreach (Newtonsoft.Json.Linq.JObject o in timeInObject)
            {
              // These values are reset per record so that a previous record's error, SQL or
              // open-transaction flag cannot leak into this one. A false lbImportSuccesfull means
              // no transaction is open.
              error = "";
              bLoopNext = true;
              sqlCode = "";
              amdStoringsKode = "";
              lbImportSuccesfull = false;

              o["TimeregistreringID"].ToString();
              sRecordId = o["id"].ToString();
              // The counter is 1-based, so the third of ten records reports 3 of 10.
              OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, ++lCount, tot, sRecordId)));

              OnMessage(@"Prosesserer tid " + sRecordId + "...");

              SyncRecordResult recResult = new SyncRecordResult();
              recResult.PK = sRecordId;

              // Art stays -1, which means no payroll line, unless salary types are not used as
              // hour types and the record carries an Art value.
              var Art = -1;
              if (!lbLonnsartAsTimeart && o["Art"] != null && o["Art"].ToString() != "")
              {

                String sArt = o["Art"].ToString();

                // 1. Sjekk om lønnsarten finnes som lønnsarttype i t..LN_TransTypes
                if (HandleOneRecordOnLNTransType(tmpSM, sArt) == 1)
                {
                  // 2. Sjekk om det er lagt opp lønnsart...
                  Art = HandleOneRecordOnPayroll(tmpSM, sArt);

                  // The payroll exec is appended inside the begin/end block of the main batch and
                  // links to @Import_TransMain_ID from the main insert. For example, Art 120 with
                  // Ma_Timer "7,5" and Kostpris "350" yields "exec @itpID =
                  // t..spM_Import_TransPayroll_Update @GridColRef=120 ,@Amount='7.5' ,@Rate='350'
                  // ,@Cost='350' ,@Import_TransMainRef=@Import_TransMain_ID;".
                  if (Art > -1)
                  {
                    string sGridColRef = Art.ToString();
                    string sAmount = "";
                    string sRate = "";
                    string sCost = "";

                    // Decimal commas are turned into dots. Kostpris feeds both the rate and the
                    // cost.
                    if (o["Ma_Timer"] != null && o["Ma_Timer"].ToString() != "") sAmount = o["Ma_Timer"].ToString().Replace(",", ".");
                    if (o["Kostpris"] != null && o["Kostpris"].ToString() != "")
                    {
                      sRate = o["Kostpris"].ToString().Replace(",", ".");
                      sCost = o["Kostpris"].ToString().Replace(",", ".");
                    }

                    amdStoringsKode = " exec @itpID = t..spM_Import_TransPayroll_Update @GridColRef=" + sGridColRef;

                    if (sAmount.Trim() != "") amdStoringsKode = amdStoringsKode + " ,@Amount=" + SqlText(sAmount);
                    if (sRate.Trim() != "") amdStoringsKode = amdStoringsKode + " ,@Rate=" + SqlText(sRate);
                    if (sCost.Trim() != "") amdStoringsKode = amdStoringsKode + " ,@Cost=" + SqlText(sCost);

                    amdStoringsKode += " ,@Import_TransMainRef=@Import_TransMain_ID; \n ";
                  }
                  else
                  {
                    // A failed lookup marks the record failed before any database work or
                    // transaction, so it stays unexported in Tidsbanken and comes back on the next
                    // run.
                    error = @"Can't find Payroll ID by lonnsart: " + sArt;
                    bLoopNext = false;
                  }
                }
                else
                {
                  error = @"Can't find lonnsart: " + sArt;
                  bLoopNext = false;
                }
              }

              if (bLoopNext)
              {

                String sIMUserId = tmpSM.Connection.UniUserID.ToString().Trim();

                // The day-month-year date format governs how the quoted Dato string is read. The
                // declared variables receive the return values of the stored procedures.
                sqlCode = "set dateformat dmy; ";
                sqlCode += " declare @Import_TransMain_ID int;";
                sqlCode += " declare @curr_SysDate as smalldatetime;";
                sqlCode += " declare @itpID int; ";
                sqlCode += " declare @itvID int; ";
                sqlCode += " set @itpID = -1; ";
                sqlCode += " set @itvID = -1; ";
                sqlCode += " set @curr_SysDate=getdate(); \n";

                // The insert runs only when no row with agent ref 10000 and this external ID
                // exists yet, so a registration is never imported twice.
                sqlCode = sqlCode + " if(select count(0) from t..Import_TransMain where ImportAgentRef = 10000 and ImportExternalID = " + SqlText(sRecordId) + " ) = 0  \n";
                sqlCode += " begin \n";

                sqlCode += " exec @Import_TransMain_ID = t..spM_Import_TransMain_Update @ImportAgentRef = 10000 ";
                if (sIMUserId != "") sqlCode = sqlCode + " ,@AdmUserRef='" + sIMUserId + "'";
                sqlCode = sqlCode + " ,@ImportExternalID = " + SqlText(sRecordId);
                if (o["Dato"] != null && o["Dato"].ToString() != "") sqlCode = sqlCode + " ,@Date = '" + o["Dato"].ToString().Replace("'", "''") + "'";
                if (o["Ma_Timer"] != null && o["Ma_Timer"].ToString() != "") sqlCode = sqlCode + " ,@Amount = " + SqlText(o["Ma_Timer"].ToString().Replace(",", "."));

                if (o["Oppgavenr"] != null && o["Oppgavenr"].ToString() != "") sqlCode = sqlCode + " ,@Dim1 = " + SqlText(o["Oppgavenr"].ToString());
                // The order reference is passed only while order synchronization is active.
                if (!tmpSM.SyncConnectionInfo.DeactivateOrdersSynchronization)
                {
                  if (o["Avsnitt"] != null && o["Avsnitt"].ToString() != "") sqlCode = sqlCode + " ,@OrderRef = " + SqlText(o["Avsnitt"].ToString());
                }

                // The hour activity comes from Art when salary types double as hour types, and
                // from ArbeidsartNr otherwise.
                if (lbLonnsartAsTimeart)
                {
                  if (o["Art"] != null && o["Art"].ToString() != "") sqlCode = sqlCode + " ,@HourActivityRef = " + SqlText(o["Art"].ToString());
                }
                else
                {
                  if (o["ArbeidsartNr"] != null && o["ArbeidsartNr"].ToString() != "") sqlCode = sqlCode + " ,@HourActivityRef = " + SqlText(o["ArbeidsartNr"].ToString());
                }
                if (o["AnsattID"] != null && o["AnsattID"].ToString() != "") sqlCode = sqlCode + " ,@EmployeeRef = " + SqlText(o["AnsattID"].ToString());

                if (o["Notat"] != null && o["Notat"].ToString() != "") if (o["Notat"].ToString().Length > 255) sqlCode = sqlCode + " ,@Remark = '" + o["Notat"].ToString().Remove(254).Replace("'", "''") + "'"; else sqlCode = sqlCode + " ,@Remark = '" + o["Notat"].ToString().Replace("'", "''") + "'";
                if (o["fAntall"] != null && o["fAntall"].ToString() != "") sqlCode = sqlCode + " ,@InvoiceAmount = " + SqlText(o["fAntall"].ToString().Replace(",", "."));
                if (o["Salgspris"] != null && o["Salgspris"].ToString() != "") sqlCode = sqlCode + " ,@InvoicePrice = " + SqlText(o["Salgspris"].ToString().Replace(",", "."));

                if (o["AvdelingID"] != null && o["AvdelingID"].ToString() != "") sqlCode = sqlCode + " ,@Dim2 = " + SqlText(o["AvdelingID"].ToString().Replace(",", "."));

                // The configured field name becomes the procedure parameter name, and Jobbnr
                // supplies its value.
                if (tmpSM.SyncConnectionInfo.ImportAktiviteterToField != null && tmpSM.SyncConnectionInfo.ImportAktiviteterToField != "" && o["Jobbnr"] != null && o["Jobbnr"].ToString() != "")
                {
                  sqlCode += " , @" + tmpSM.SyncConnectionInfo.ImportAktiviteterToField + " = " + SqlText(o["Jobbnr"].ToString());
                }

                if (o["Tm_Stemple_inn"] != null && o["Tm_Stemple_inn"].ToString() != "") sqlCode = sqlCode + " ,@FromTime = " + SqlText(o["Tm_Stemple_inn"].ToString().Replace(",", "."));
                if (o["Tm_Stemple_ut"] != null && o["Tm_Stemple_ut"].ToString() != "") sqlCode = sqlCode + " ,@ToTime = " + SqlText(o["Tm_Stemple_ut"].ToString().Replace(",", "."));

                // This terminates the main exec, so the payroll exec, if any, follows as its own
                // statement.
                sqlCode += " ; \n ";

                sqlCode += amdStoringsKode;
                sqlCode += " end ";
                // The self-assigning update changes no data. It touches the row whether it was
                // just inserted or already existed, and the result of Execute is then required to
                // be above zero.
                sqlCode = sqlCode + " IF @@ERROR = 0 update t..Import_TransMain set ImportAgentRef = ImportAgentRef where ImportExternalID = " + SqlText(sRecordId) + " and ImportAgentRef = 10000 ";

                // The flag is set only after the transaction opens, so the commit and rollback
                // paths below and in the catch act only when this record opened one.
                tmpSM.Connection.BeginTransaction();
                lbImportSuccesfull = true;

                if (tmpSM.Connection.Execute(sqlCode) <= 0)
                {
                  bLoopNext = false;
                  error = "Feil ved synkronisering av timer. Error on insert to uni. Hours ID: " + sRecordId;
                }

                if (bLoopNext)
                {
                  var tidsbankenTimeregistreringerSentLog = new Newtonsoft.Json.Linq.JObject(
                    new Newtonsoft.Json.Linq.JProperty(@"id", sRecordId),
                    new Newtonsoft.Json.Linq.JProperty(@"Eksportert", true)
                  );

                  // The POST runs while the transaction is still open. If it fails, the rollback
                  // below undoes the insert, leaving both systems unchanged for a retry.
                  if (!objSaveClient.POST3(@"application/json", tidsbankenTimeregistreringerSentLog.ToString(), baseDataUrl_save))
                  {
                    error = objSaveClient.ERROR;
                    bLoopNext = false;
                    tmpSM.MSLog.Write(MSLogType.Detailed, 0, 3, @"Tidsbanken: Feil ved synkronisering av timer ", new MSLogEntry() { Description = tidsbankenTimeregistreringerSentLog.ToString() + "\n\n" + objSaveClient.ERROR }, false);
                  }
                }

              }

              // Commit happens only here, after both the SQL batch and the export POST succeeded.
              if (bLoopNext)
              {
                //Success
                recResult.Status = SyncHandlerStatus.none;
                recResult.StatusDescription = "";
                if (lbImportSuccesfull)
                {
                  tmpSM.Connection.CommitTransaction();
                }
              }
              else
              {
                //Failed
                OnMessage(@"Feil ved synkronisering av timer: " + error);
                // Failed records are logged and reported but do not change the overall status.
                tmpSM.MSLog.Write(MSLogType.Detailed, 0, 3, @"Tidsbanken: Feil ved synkronisering av timer", new MSLogEntry() { Description = error }, false);
                recResult.Status = SyncHandlerStatus.Failed;
                recResult.StatusDescription = error;
                if (lbImportSuccesfull)
                {
                  tmpSM.Connection.RollbackTransaction();
                }
              }

              // Every processed record gets an entry, successful or not.
              recResults.Add(recResult);
            }
            if (tot > 0) OnMessage(@"Tidsimport ferdig.");
          }
        }
        catch (Exception ex)
        {
          // An exception ends the loop, marks the whole sync Failed and rolls back only the
          // record's open transaction.
          OnMessage(@"Feil ved synkronisering av timer. " + ex.ToString());
          tmpSM.MSLog.Write(MSLogType.Detailed, 0, 3, @"Tidsbanken: Feil ved synkronisering av timer", new MSLogEntry() { Description = ex.ToString() }, false);
          syncStatus = SyncHandlerStatus.Failed;
          exceptionText = ex.ToString();
          if (lbImportSuccesfull)
          {
            tmpSM.Connection.RollbackTransaction();
          }
        }
      }
      return new SyncRegisterResult() { Status = syncStatus, StatusDescription = exceptionText, RecordResults = recResults, LastChange = result };
    }

    /// <summary>
    /// Wraps the value in single quotes and doubles embedded quotes, so O'Neil becomes 'O''Neil'.
    /// </summary>
    private static string SqlText(string value)
    {
      return "'" + value.Replace("'", "''") + "'";
    }

    /// <summary>
    /// Returns 1 when the ID exists in y..LN_TransType and -1 otherwise.
    /// </summary>
    private Int32 HandleOneRecordOnLNTransType(TidsbankenSyncManager sm, String inID)
    {

      if (sm.Connection.GetSQL<int>(@"SELECT COUNT(*) FROM y..LN_TransType WHERE ID = @1", inID) == 0)
      {
        return -1;
      }

      return 1;
    }

    /// <summary>
    /// Returns a payroll ID in the range 100 to 499 whose SalaryType matches, or -1 when none does.
    /// The query has no ORDER BY, so it does not fix which of several matches is returned.
    /// </summary>
    private Int32 HandleOneRecordOnPayroll(TidsbankenSyncManager sm, String inTypeID)
    {

      if (sm.Connection.GetSQL<int>(@"SELECT COUNT(*) FROM t..Payroll WHERE (ID>=100 and ID<=499) and SalaryType = @1", inTypeID) == 0)
      {
        return -1;
      }

      return sm.Connection.GetSQL<int>(@"SELECT top 1 ID FROM t..Payroll WHERE (ID>=100 and ID<=499) and SalaryType = @1", inTypeID);
    }

    private Int32 HandleOneRecord_ImportTransinvoice(TidsbankenSyncManager sm, String inGridColRef, string inAmount, string inPrice, string inImportTranMainRef)
    {

      string sSQL = @"";

      sSQL += @"declare @itvID int; set @itvID = -1; ";
      sSQL = sSQL + @"exec @itvID = t..spM_Import_TransInvoice_Update @GridColRef=" + inGridColRef;
      if (inAmount.Trim() != "")
      {
        sSQL = sSQL + @" ,@Amount=" + inAmount;
      }
      if (inPrice.Trim() != "")
      {
        sSQL = sSQL + @" ,@Price=" + inPrice;
      }
      sSQL = sSQL + @" ,@Import_TransMainRef=" + inImportTranMainRef + @"; ";

      sSQL += @"IF @@ERROR = 0 update t..Import_TransInvoice set Import_TransMainRef = Import_TransMainRef where ID=@itvID ";

      if (sm.Connection.Execute(sSQL) > 0)
      {
        return 1;
      }

      return -1;
    }

  }
}
