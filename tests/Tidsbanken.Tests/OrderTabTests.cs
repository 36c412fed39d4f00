/*
 * Checks the order tab's data object on the test site: reading an order's sync row back, and
 * saving its sync flag.
 */
using System;
using System.Data;
using Fennotor.TidsbankenOrderTab.Data.Main;
using Xunit;

namespace Tidsbanken.Tests
{
    public sealed class OrderTabTests : IDisposable
    {
        private readonly TestSite site = new TestSite();

        public void Dispose() { site.Dispose(); }

        [Fact]
        public void GetData_ShowsTheOrdersSyncState()
        {
            // Type 2 is the order sync, which writes the Tidsbanken_Order row for order 5001 that
            // the tab then reads.
            site.Sync(7, 2);
            var tab = new BTidsbankenOrderTab(site.Connection) { OrderRef = 5001 };

            DataRow row = tab.GetData().Rows[0];

            // The order tab window reads SyncActive as an int: the stored -1 shows as 1.
            Assert.Equal((1, "OK"), ((int)row["SyncActive"], row["SyncStatus"].ToString()));
            Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), row["SyncDate"].ToString());
            // An order with no Tidsbanken_Order row gives an empty table, not an error.
            tab.OrderRef = 6000;
            Assert.Empty(tab.GetData().Rows);
        }

        [Fact]
        public void SaveData_StoresSyncThisOrderAndTouchesItsProject()
        {
            var tab = new BTidsbankenOrderTab(site.Connection) { OrderRef = 5002 };

            Assert.True(tab.SaveData(true));
            Assert.Equal(-1, site.Connection.GetSQL<int>("SELECT SyncActive FROM t..Tidsbanken_Order WHERE OrderRef = 5002"));
            Assert.Equal(1, (int)tab.GetData().Rows[0]["SyncActive"]);
            // Saving also stamps today's LastEdit on the dimension row of project 200, the project
            // that order 5002 belongs to.
            Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), site.Connection.GetSQL<string>("SELECT LastEdit FROM y..Dimensjon WHERE DimTall = 200"));

            // Saving again updates the same row in place, so the count stays at 1.
            Assert.True(tab.SaveData(false));
            Assert.Equal(0, (int)tab.GetData().Rows[0]["SyncActive"]);
            Assert.Equal(1, site.Connection.GetSQL<int>("SELECT COUNT(*) FROM t..Tidsbanken_Order WHERE OrderRef = 5002"));
        }
    }
}
