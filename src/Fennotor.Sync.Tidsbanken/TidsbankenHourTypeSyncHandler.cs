/*
 * Registers an hour-type sync handler whose sync does no work and always reports Failed with the
 * description "Disabled" and an empty record list.
 */
using System;
using System.Collections.Generic;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Sync;


namespace Fennotor.Sync.Tidsbanken
{
  class TidsbankenHourTypeSyncHandler : SyncHandler, IProjectSyncHandler
  {

    public override int Type
    {
      get { return (int)RegistryTypes.SyncHourTypes; }
    }

    public TidsbankenHourTypeSyncHandler(ISyncManager syncManager) : base(syncManager)
    {
      Name = "TidsbankenTimeartSync";
      DisplayName = "Timeartsynkronisering";

      Description = "Synkroniserer timeart...";
    }

    /// <summary>
    /// LastChange is set to the current time even though nothing is synchronized.
    /// </summary>
    protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
    {
      List<SyncRecordResult> recResults = new List<SyncRecordResult>();

      // Sync is not supported - so disable synchronization...
      return new SyncRegisterResult() { Status = SyncHandlerStatus.Failed, StatusDescription = "Disabled", RecordResults = recResults, LastChange = DateTime.Now };
    }
  }
}
