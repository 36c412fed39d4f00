namespace Fennotor.Sync.Tidsbanken
{
	// definition order with coresponding type id:
	//		projekter		1
	//		ansatte			5
	//		timer			4

	public enum RegistryTypes
	{
		/// <summary>
		/// Later members take implicit values in declaration order (SyncOrders = 2 through
		/// SyncSetup = 7), so inserting a member shifts every id after it.
		/// </summary>
		SyncProjects = 1,
		SyncOrders,
		SyncHourTypes,
		SyncHour,
		SyncEmployees,
		SyncImport,
		SyncSetup
		 
	}
}
