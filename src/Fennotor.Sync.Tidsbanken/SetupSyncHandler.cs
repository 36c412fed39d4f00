using Fennotor.Common.Utils.MSLog;
using Fennotor.Interop.UniV3.UserConnections;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Fennotor.Sync.Tidsbanken
{
    public class SetupSyncHandler : SyncHandler, ISetupSyncHandler
    {
        // Type definert i SetupSync.MSSync
        public override int Type { get { return (int)RegistryTypes.SyncSetup; } }

        public SetupSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = "TidsbankenSetupSync";
            DisplayName = "Initialiser Synkronisering";
            Description = "Initialiser Synkronisering";
        }

        // Denne funksjonen lager ikke en ny synkronisering av data, men 
        // den lager et Logg objekt som kan legge seg i instanse SQL tabelen t..MSLog,
        // i same database som MSSync i instanse. Tabellen MSLog brukes for
        // logging av systemmeldinger og kan nes se i de annen synk instanser.

        // Hver synkronisering har egen strukturert variant av denne funksjonen.
        protected override Fennotor.Sync.SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            // Logg objekt i database blir etablert hver gang SyncManager behandler
            // en Setup (7) synkronisering.

            TidsbankenSyncManager sm = SyncManager as TidsbankenSyncManager;
            
            // The log object must exist before SaveAndShowIntegrationVersion writes to sm.MSLog.
            sm.InitLogObject();


            SaveAndShowIntegrationVersion(sm);
            SyncRegisterResult result = new SyncRegisterResult();
            result.Status = SyncHandlerStatus.Ok;
            result.StatusDescription = "";
            result.RecordResults = new List<SyncRecordResult>();
            result.LastChange = DateTime.Now;
            return result;
        }

        private void SaveAndShowIntegrationVersion(TidsbankenSyncManager sm)
        {
            // Integration version
            // This version is what gets logged per workstation.
            string syncver = ProjectVersion.FullVersion;
            string syncstr = "Sync ver. " + syncver;

            // Display current synkroniseringsversjon
            OnMessage("Current machine: " + Environment.MachineName + " " + syncstr);


            // Vis synkroniseringsversjon for alle arbeidsstdasjon som er registert.
            string msg = "Tidsbanken integration library version";

            // Lager et MSLog object
            MSLogEntry ml = new MSLogEntry();
            ml.Description = string.Format("Machine={0},UniUserID={1},Version={2}", Environment.MachineName, sm.Connection.UniUserID, syncstr);
            // The message text written here is the same key the query below filters on, so the two
            // must stay identical.
            sm.MSLog.Write(MSLogType.Info, 0, 3, msg, ml, false);


            //Bruker manuell SQL for å vise siste synkversjon for arbeidsstasjoner i instans;

            string sqlcmdString = " select (SELECT top 1 Description FROM t..[MSLog] where Message = '" + msg + "' and Workstation = servers.Workstation and agentid = 1700 order by id desc) SyncVersion ";
            // Lists, for every workstation that has logged under agent 1700, the Description of
            // its latest version entry by highest id.
            sqlcmdString += " from (SELECT distinct [Workstation] FROM t..[MSLog] where agentid = 1700 ) as servers ";

            // One line is printed per known workstation, including this machine's entry just
            // written above.
            foreach (String stt in sm.Connection.GetList<String>(sqlcmdString))
            {
                OnMessage(stt);
            }
        }



    }
}
