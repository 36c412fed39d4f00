/*
 * Checks the settings view model against the manager that reads its ConnectionInfo, and the two
 * account calls the settings use to fetch an API key from the local Tidsbanken server.
 */
using System;
using System.Collections.Generic;
using Fennotor.Sync.Tidsbanken;
using Fennotor.Sync.Tidsbanken.Settings;
using Xunit;

namespace Tidsbanken.Tests
{
    public sealed class SettingsTests : IDisposable
    {
        private readonly TestSite site = new TestSite();

        public void Dispose() { site.Dispose(); }

        [Fact]
        public void TheConnectionInfoTheSettingsStoreIsWhatTheSyncReads()
        {
            var settings = new TidsbankenSyncSettingsViewModel
            {
                ApiURL = site.ApiURL, UserName = "fennotor", UserPassword = "hemmelig", ApiKey = TestSite.ApiKey,
                ActiveEmployeeOnTidsbankenList = new List<int> { 1, 3 }, ActivateImport = true, ImportAktiviteterToField = "Remark",
                UploadProjectDepartment = true, LonnsartAsTimeart = true, DeactivateOrdersSynchronization = true, ExportEmployeeStatus = false,
            };
            // The stored XML holds neither the password nor the key as plain text, yet both the
            // manager and a new view model read them back unchanged.
            string stored = settings.ConnectionInfo;
            Assert.DoesNotContain("hemmelig", stored);
            Assert.DoesNotContain(TestSite.ApiKey, stored);

            var manager = new TidsbankenSyncManager(site, site.Connection, stored);
            // One run of type 7, after which the manager's SyncConnectionInfo holds what it read
            // from the stored string.
            manager.Sync(7);

            TidsbankenSyncConnectionInfo read = manager.SyncConnectionInfo;
            Assert.Equal((site.ApiURL, "fennotor", "hemmelig", TestSite.ApiKey, "Remark"), (read.ApiURL, read.UserName, read.UserPassword, read.APIKey, read.ImportAktiviteterToField));
            Assert.Equal(new List<int> { 1, 3 }, read.ActiveEmployeeOnTidsbankenList);
            // UploadProjectResponsable was never set on the view model and reads back false.
            Assert.Equal((true, true, true, true, false, false), (read.ActivateImport, read.UploadProjectDepartment, read.LonnsartAsTimeart, read.DeactivateOrdersSynchronization, read.ExportEmployeeStatus, read.UploadProjectResponsable));
            // The host hands the stored XML back to the settings when they are opened again.
            Assert.Equal("hemmelig", new TidsbankenSyncSettingsViewModel { ConnectionInfo = stored }.UserPassword);
        }

        [Fact]
        public void GetApiKey_FetchesTheKeyForTheUserAndPassword()
        {
            // The two calls of the settings' "Get API key" button.
            var client = new RestServiceClient { URI = site.ApiURL + "/Konto/Post/fennotor" };
            // The password goes as a form body starting with "=", which the server strips before
            // URL-decoding the rest.
            Assert.True(client.POST4(@"application/x-www-form-urlencoded", "=hemmelig", ""));
            client.URI = site.ApiURL + "/Konto/Get/fennotor";
            Assert.True(client.GET3("passord=hemmelig"));
            // The key comes back as a JSON string, so its quotes are removed before comparing.
            Assert.Equal(TestSite.ApiKey, client.RETURN_DATA.Replace("\"", ""));

            // A wrong password answers 401: the call gives false and RETURN_DATA is empty rather
            // than still holding the earlier key.
            Assert.False(client.GET3("passord=feil"));
            Assert.Equal("", client.RETURN_DATA);

            // A password with the characters a query or form gives meaning to goes escaped, as the button sends it.
            client.URI = site.ApiURL + "/Konto/Post/kari";
            // Escaped, & becomes %26, + becomes %2B, % becomes %25 and = becomes %3D; unescaped, &
            // would end the query value and + would decode to a space.
            Assert.True(client.POST4(@"application/x-www-form-urlencoded", "=" + Uri.EscapeDataString("k&ri+50%=ja"), ""));
            client.URI = site.ApiURL + "/Konto/Get/kari";
            Assert.True(client.GET3("passord=" + Uri.EscapeDataString("k&ri+50%=ja")));
        }
    }
}
