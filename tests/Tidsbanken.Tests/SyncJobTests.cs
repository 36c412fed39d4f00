/*
 * Runs the plug-in's sync jobs against the test site's database and the local Tidsbanken server,
 * then checks what reached the server's data file, what the database holds and what the run
 * reported. xUnit makes a new instance for each test, so the database, the data file and the
 * stored last-change times start from the sample data every time. Tests change site.Settings or
 * the database before calling site.Sync, which builds a new manager from the current settings on
 * each call. As the tests use them, type 7 logs the machine's version and is run first in every
 * call, 5 sends employees, 1 projects, 2 orders, 4 fetches hours and 6 turns fetched hours into
 * transactions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Fennotor.Sync;
using Fennotor.Sync.Tidsbanken;
using Xunit;

namespace Tidsbanken.Tests
{
    public sealed class SyncJobTests : IDisposable
    {
        private readonly TestSite site = new TestSite();

        public void Dispose() { site.Dispose(); }

        /// <summary>
        /// Record keys in the order the run reported them, so the array comparisons below also
        /// check that order.
        /// </summary>
        private static object[] Keys(SyncRegisterResult result)
        {
            return result.RecordResults.Select(r => r.PK).ToArray();
        }

        [Fact]
        public void SetupSync_LogsThisMachinesVersionAndListsEveryWorkstation()
        {
            // A version row left by another workstation; the run has to list it next to this
            // machine's own.
            site.Connection.Execute("INSERT INTO t..MSLog (AgentID, Workstation, Message, Description) VALUES (1700, 'KONTOR2', 'Tidsbanken integration library version', 'Machine=KONTOR2,UniUserID=4,Version=Sync ver. 2.0.3')");

            Assert.Equal(SyncHandlerStatus.Ok, site.Sync(7).Status);

            string mine = "Machine=" + Environment.MachineName + ",UniUserID=1,Version=Sync ver. 2.1.0";
            // Exactly one row for this machine carrying this version line, and the messages name
            // this machine, its line and the other workstation's line.
            Assert.Equal(1, site.Connection.GetSQL<int>("SELECT COUNT(*) FROM t..MSLog WHERE AgentID = 1700 AND Workstation = @1 AND Description = @2", Environment.MachineName, mine));
            Assert.Contains("Current machine: " + Environment.MachineName + " Sync ver. 2.1.0", site.Messages);
            Assert.Contains(mine, site.Messages);
            Assert.Contains("Machine=KONTOR2,UniUserID=4,Version=Sync ver. 2.0.3", site.Messages);
        }

        [Fact]
        public void EmployeeSync_CreatesOrUpdatesTheEmployeesChangedSinceTheLastRun()
        {
            // With no stored last change, the first employee run takes all three sample employees.
            SyncRegisterResult result = site.Sync(7, 5);

            Assert.Equal(SyncHandlerStatus.Ok, result.Status);
            Assert.Equal(new object[] { 1, 2, 3 }, Keys(result));
            var ola = site.Record("Ansatte", ("Ansattnummer", 1));
            Assert.Equal(("Ola", "Nordmann", "Storgata 1 Oppgang B", "1980-03-05T00:00:00", "10", true, 2147400000),
                ((string)ola["Fornavn"], (string)ola["Etternavn"], (string)ola["Adresse"], (string)ola["Fodt"], (string)ola["AvdelingID"], (bool)ola["Aktiv"], (int)ola["Mal"]));
            // The name is split at its first space, so everything after it, spaces included, goes
            // to Etternavn; a missing birth date goes as an empty string.
            var per = site.Record("Ansatte", ("Ansattnummer", 3));
            Assert.Equal(("Per", "Olav Hansen", "", "1", false), ((string)per["Fornavn"], (string)per["Etternavn"], (string)per["Fodt"], (string)per["AvdelingID"], (bool)per["Aktiv"]));
            // Kari was in Tidsbanken already: updated, so no target hours (Mal) are sent.
            var kari = site.Record("Ansatte", ("Ansattnummer", 2));
            Assert.Equal(("91234567", "kari@example.no", null), ((string)kari["MobilTlf"], (string)kari["EpostAdresse"], (int?)kari["Mal"]));
            // LastChange comes from the sent employees' LastEdit, and the site keeps it per type
            // for the next run.
            Assert.Equal(new DateTime(2024, 5, 1, 10, 0, 0), result.LastChange);

            // Moving employee 2's LastEdit past the stored last change makes the next run send
            // only that employee, and LastChange moves up to the new time.
            site.Connection.Execute("UPDATE c..tl_employee SET LastEdit = '2024-06-01 12:00:00.000' WHERE EmployeeNumber = 2");
            result = site.Sync(7, 5);
            Assert.Equal(new object[] { 2 }, Keys(result));
            Assert.Equal(new DateTime(2024, 6, 1, 12, 0, 0), result.LastChange);
        }

        [Fact]
        public void EmployeeSync_OnUpdateSendsDepartmentAndStatusOnlyWhenTheOptionsSaySo()
        {
            // Both options are off, only employee 1 is listed as active, and every employee is
            // moved to department 30.
            site.Settings.UploadEmployeeDepartment = false;
            site.Settings.ExportEmployeeStatus = false;
            site.Settings.ActiveEmployeeOnTidsbankenList = new List<int> { 1 };
            site.Connection.Execute("UPDATE c..tl_employee SET Dim2 = 30");

            site.Sync(7, 5);

            // Employee 2 already exists in Tidsbanken, so the update keeps its department and
            // active flag there; employee 3 is created, gets department 30 and goes inactive
            // because it is not in the list.
            var kari = site.Record("Ansatte", ("Ansattnummer", 2));
            Assert.Equal(("20", true), ((string)kari["AvdelingID"], (bool)kari["Aktiv"]));
            var per = site.Record("Ansatte", ("Ansattnummer", 3));
            Assert.Equal(("30", false), ((string)per["AvdelingID"], (bool)per["Aktiv"]));
        }

        [Fact]
        public void EmployeeSync_AnEmptyActiveListMeansAllActiveButAClosedEmployeeIsNot()
        {
            // An empty list counts every employee as active except one whose empstatus is -1.
            site.Settings.ActiveEmployeeOnTidsbankenList = new List<int>();
            site.Connection.Execute("UPDATE y..LN_EmployeeDetails SET empstatus = -1 WHERE EmpNo = 1");

            site.Sync(7, 5);

            Assert.False((bool)site.Record("Ansatte", ("Ansattnummer", 1))["Aktiv"]);
            Assert.True((bool)site.Record("Ansatte", ("Ansattnummer", 3))["Aktiv"]);
        }

        [Fact]
        public void EmployeeSync_CutsNamesAndAddressToTheServiceLimits()
        {
            // A name of 45 F's, a space and 55 E's splits at the space and is cut to 40 and 50
            // characters; a 45-character address with an empty second line is cut to 40.
            site.Connection.Execute("UPDATE c..c_name SET Name = @1 WHERE id = 1", new string('F', 45) + " " + new string('E', 55));
            site.Connection.Execute("UPDATE c..c_Address SET Address = @1, Address2 = '' WHERE NameLink = 1", new string('A', 45));

            site.Sync(7, 5);

            var ola = site.Record("Ansatte", ("Ansattnummer", 1));
            Assert.Equal((40, 50, 40), (((string)ola["Fornavn"]).Length, ((string)ola["Etternavn"]).Length, ((string)ola["Adresse"]).Length));
        }

        [Fact]
        public void ProjectSync_SendsProjectsWithResponsibleAndDepartmentFromTheContract()
        {
            SyncRegisterResult result = site.Sync(7, 1);

            Assert.Equal(SyncHandlerStatus.Ok, result.Status);
            Assert.Equal(new object[] { 100, 200 }, Keys(result));
            var project = site.Record("Prosjekter", ("OppgaveNr", "100"));
            Assert.Equal(("Nybygg Storgata", "Bolig med 12 leiligheter", false, "1", "10"),
                ((string)project["Oppgavenavn"], (string)project["OppgaveNotat"], (bool)project["Utfort"], (string)project["Ansvarlig"], (string)project["Avdeling"]));
        }

        [Fact]
        public void ProjectSync_NextRunTakesTheProjectWhoseContractChanged()
        {
            site.Sync(7, 1);
            // Only the contract row changes, yet its later LastEdit is enough for the next run to
            // resend project 200, and only that project.
            site.Connection.Execute("UPDATE c..OrderContract SET Responsible = 7, LastEdit = '2024-07-01 00:00:00.000' WHERE ID = 200");

            SyncRegisterResult result = site.Sync(7, 1);

            Assert.Equal(new object[] { 200 }, Keys(result));
            Assert.Equal("1", (string)site.Record("Prosjekter", ("OppgaveNr", "200"))["Ansvarlig"]);
        }

        [Fact]
        public void ProjectSync_WithOrderPublishingSendsOnlyProjectsOfPublishedOrders()
        {
            // Publishing is on, order 5002 is stored with SyncActive 0, and project 300 is added
            // with no order at all.
            site.Settings.ActivateOrderPublishing = true;
            site.Connection.Execute("INSERT INTO t..Tidsbanken_Order (OrderRef, SyncActive) VALUES (5002, 0)");
            site.Connection.Execute("INSERT INTO y..Dimensjon (ID, DimType, DimTall, Navn, LastEdit) VALUES (4, 1, 300, 'Uten ordre', '2024-05-01 08:00:00.000')");

            SyncRegisterResult result = site.Sync(7, 1);

            // Project 300 is left out; project 200, whose order is stored with SyncActive 0, goes
            // as done, while project 100 stays open.
            Assert.Equal(new object[] { 100, 200 }, Keys(result));
            Assert.False((bool)site.Record("Prosjekter", ("OppgaveNr", "100"))["Utfort"]);
            Assert.True((bool)site.Record("Prosjekter", ("OppgaveNr", "200"))["Utfort"]);
        }

        [Fact]
        public void OrderSync_SendsOrdersAsProjectLinesAndRecordsTheOutcome()
        {
            // Order 5003 has no project, so it is neither sent nor given a Tidsbanken_Order row.
            site.Connection.Execute("INSERT INTO c..ORDRE (Ordrenr, Kommentarer, LastEdit) VALUES (5003, 'Uten prosjekt', '2024-05-01 13:00:00.000')");

            SyncRegisterResult result = site.Sync(7, 2);

            Assert.Equal(SyncHandlerStatus.Ok, result.Status);
            Assert.Equal(new object[] { 5001, 5002 }, Keys(result));
            var line = site.Record("Prosjektlinjer", ("OppgaveNr", "100"), ("AvsnittsNr", "5001"));
            Assert.Equal(("Montering", "Montering av kjøkken", false, "2024-05-01T11:00:00"),
                ((string)line["AvsnittNavn"], (string)line["AvsnittNotat"], (bool)line["Avsluttet"], (string)line["SistEndretDato"]));
            Assert.Equal("Riving av bad", (string)site.Record("Prosjektlinjer", ("OppgaveNr", "200"), ("AvsnittsNr", "5002"))["AvsnittNavn"]);
            DataTable rows = site.Query("SELECT OrderRef, SyncActive, SyncStatus, SyncDate FROM t..Tidsbanken_Order ORDER BY OrderRef");
            // Only the two sent orders have rows: 5001 reads SyncActive 1 and 5002 reads 0, both
            // with status OK.
            Assert.Equal(new object[] { 5001, 1, "OK", 5002, 0, "OK" }, rows.Rows.Cast<DataRow>().SelectMany(r => new[] { r[0], r[1], r[2] }));
            // SyncDate is stored as text and set to the time of this run.
            Assert.All(rows.Rows.Cast<DataRow>(), r => Assert.True(DateTime.Now - DateTime.Parse((string)r["SyncDate"]) < TimeSpan.FromMinutes(1)));
        }

        [Fact]
        public void OrderSync_WithOrderPublishingSendsPublishedOrdersClosedUnlessActive()
        {
            site.Settings.ActivateOrderPublishing = true;

            // With publishing on, only order 5001 is sent, and it goes open.
            Assert.Equal(new object[] { 5001 }, Keys(site.Sync(7, 2)));
            Assert.False((bool)site.Record("Prosjektlinjer", ("AvsnittsNr", "5001"))["Avsluttet"]);

            // The LastEdit is moved past the stored last change so the next run picks the order up
            // again; with ActiveInTids at 0 it then goes closed.
            site.Connection.Execute("UPDATE t..Tidsbanken_Order SET ActiveInTids = 0 WHERE OrderRef = 5001");
            site.Connection.Execute("UPDATE c..ORDRE SET LastEdit = '2024-08-01 00:00:00.000' WHERE Ordrenr = 5001");
            site.Sync(7, 2);
            Assert.True((bool)site.Record("Prosjektlinjer", ("AvsnittsNr", "5001"))["Avsluttet"]);
        }

        [Fact]
        public void OrderSync_WhenDeactivatedFailsAsDisabled()
        {
            site.Settings.DeactivateOrdersSynchronization = true;

            SyncRegisterResult result = site.Sync(7, 2);

            // A deactivated order sync reports Failed, unlike the disabled import below, which
            // reports Error.
            Assert.Equal((SyncHandlerStatus.Failed, "Disabled"), (result.Status, result.StatusDescription));
            Assert.Null(site.Record("Prosjektlinjer", ("AvsnittsNr", "5001")));
        }

        [Fact]
        public void Sync_WhatTidsbankenRefusedIsSentAgainByTheNextRun()
        {
            // No account holds this key, so every call answers 401 and each of the three jobs
            // fails.
            site.Settings.APIKey = "feil";
            foreach (int type in new[] { 5, 1, 2 })
                Assert.Equal(SyncHandlerStatus.Failed, site.Sync(7, type).Status);

            site.Settings.APIKey = TestSite.ApiKey;

            // With the right key, each job sends its full set again as on a first run, so the
            // refused runs left no last change that skips these records.
            Assert.Equal(new object[] { 1, 2, 3 }, Keys(site.Sync(7, 5)));
            Assert.Equal(new object[] { 100, 200 }, Keys(site.Sync(7, 1)));
            Assert.Equal(new object[] { 5001, 5002 }, Keys(site.Sync(7, 2)));
        }

        [Fact]
        public void RestServiceClient_PostAndPreparedPostSendTheWholeBodyInUtf8()
        {
            var client = new RestServiceClient { URI = site.ApiURL + "/Prosjekter/LagreEllerOppdater" };
            // The non-ASCII letters in both names must come back unchanged from the data file, for
            // the plain POST and for the prepared request alike.
            Assert.True(client.POST("application/json", "{ \"OppgaveNr\": \"100\", \"Oppgavenavn\": \"Kjøkken\" }", "key=" + TestSite.ApiKey));
            Assert.True(client.PrepareRequestObject("application/json", "key=" + TestSite.ApiKey));
            Assert.True(client.Post2Request("{ \"OppgaveNr\": \"200\", \"Oppgavenavn\": \"Bad på loftet\" }"));
            Assert.Equal(("Kjøkken", "Bad på loftet"), ((string)site.Record("Prosjekter", ("OppgaveNr", "100"))["Oppgavenavn"], (string)site.Record("Prosjekter", ("OppgaveNr", "200"))["Oppgavenavn"]));

            // Not a URI, so preparing the request gives false instead of throwing.
            client.URI = "ingen adresse";
            Assert.False(client.PrepareRequestObject("application/json", ""));
        }

        [Fact]
        public void HourSync_ImportsApprovedUnexportedHoursAndMarksThemExported()
        {
            SyncRegisterResult result = site.Sync(7, 4);

            // A record that went through carries status none; hour 1003 fails on a lonnsart that
            // does not exist, gets no Import_TransMain row and stays unexported, and hour 1004 is
            // not taken at all.
            Assert.Equal(new[] { ("1001", SyncHandlerStatus.none), ("1002", SyncHandlerStatus.none), ("1003", SyncHandlerStatus.Failed) },
                result.RecordResults.Select(r => ((string)r.PK, r.Status)));
            Assert.Equal("Can't find lonnsart: 999", result.RecordResults[2].StatusDescription);
            DataTable rows = site.Query("SELECT ImportExternalID, Date, Amount, Dim1, OrderRef, HourActivityRef, EmployeeRef, Remark, Status FROM t..Import_TransMain ORDER BY ID");
            // Hour 1001's row: date, hours, project 100, order 5001, hour activity 1, employee 1,
            // remark, and status 0 until the import job runs.
            Assert.Equal(new object[] { "1001", "2024-05-02 00:00:00.000", 7.5, 100, 5001, 1, 1, "Montering, dag 1", 0 }, rows.Rows[0].ItemArray);
            Assert.Equal(2, rows.Rows.Count);
            // Hour 1002 also gets a payroll line of 2 units on grid column 150, with rate and cost
            // both 450.5.
            Assert.Equal(new object[] { 150, 2.0, 450.5, 450.5 },
                site.Query("SELECT p.GridColRef, p.Amount, p.Rate, p.Cost FROM t..Import_TransPayroll p JOIN t..Import_TransMain m ON m.ID = p.Import_TransMainRef WHERE m.ImportExternalID = '1002'").Rows[0].ItemArray);
            Assert.Equal(new[] { true, true, false, false }, new[] { 1001, 1002, 1003, 1004 }.Select(id => (bool)site.Record("Timeregistreringer", ("id", id))["Eksportert"]));
        }

        [Fact]
        public void HourSync_DoesNotImportAnHourTwice()
        {
            // An import row with this hour's external ID already exists, so the run adds no second
            // one but still marks the hour exported.
            site.Connection.Execute("INSERT INTO t..Import_TransMain (ImportAgentRef, ImportExternalID, Status) VALUES (10000, '1001', 1)");

            site.Sync(7, 4);

            Assert.Equal(1, site.Connection.GetSQL<int>("SELECT COUNT(*) FROM t..Import_TransMain WHERE ImportExternalID = '1001'"));
            Assert.True((bool)site.Record("Timeregistreringer", ("id", 1001))["Eksportert"]);
        }

        [Fact]
        public void HourSync_WithLonnsartAsTimeartTakesArtAsTheHourActivity()
        {
            site.Settings.LonnsartAsTimeart = true;

            SyncRegisterResult result = site.Sync(7, 4);

            Assert.All(result.RecordResults, r => Assert.Equal(SyncHandlerStatus.none, r.Status));
            // With the option on, the art goes straight into HourActivityRef, so the unknown
            // lonnsart no longer fails: the rows read null, 120 and 999, and no payroll lines are
            // made.
            Assert.Equal(new object[] { DBNull.Value, 120, 999 }, site.Query("SELECT HourActivityRef FROM t..Import_TransMain ORDER BY ID").Rows.Cast<DataRow>().Select(r => r[0]));
            Assert.Equal(0, site.Connection.GetSQL<int>("SELECT COUNT(*) FROM t..Import_TransPayroll"));
        }

        [Fact]
        public void ImportSync_TurnsPendingHoursIntoTransactionsAndReportsTheCounts()
        {
            // A pending row that the import job will mark failed, next to the two hours that type
            // 4 fetches.
            site.Connection.Execute("INSERT INTO t..Import_TransMain (ImportAgentRef, ImportExternalID, Date, EmployeeRef, Status) VALUES (10000, '999', '2024-05-02 00:00:00.000', 77, 0)");

            SyncRegisterResult result = site.Sync(7, 4, 6);

            Assert.Equal(SyncHandlerStatus.Ok, result.Status);
            // Ordered as text, "999" sorts after "1001" and "1002", so the failed row comes last:
            // statuses 1, 1, -1.
            Assert.Equal(new object[] { 1, 1, -1 }, site.Query("SELECT Status FROM t..Import_TransMain ORDER BY ImportExternalID").Rows.Cast<DataRow>().Select(r => r[0]));
            // Only the two imported rows are linked to a TransMain transaction.
            Assert.Equal(2, site.Connection.GetSQL<int>("SELECT COUNT(*) FROM t..TransMain t JOIN t..Import_TransMain i ON i.TransMainRef = t.ID WHERE i.Status = 1"));
            Assert.Contains("Antall importerte timer: 2", site.Messages);
            Assert.Contains("Antall importerte timer feilet: 1", site.Messages);
            // The rate recalculation is a COM component of the ERP, not here: reported, the import stays OK.
            Assert.Contains("Oppdatering av lønnssats og kostnad feilet.", site.Messages);
        }

        [Fact]
        public void ImportSync_WithoutActivateImportIsDisabled()
        {
            site.Settings.ActivateImport = false;
            site.Sync(7, 4);

            // Type 4 still fetched the hours above; the import job then reports Error with
            // "Disabled" and leaves every fetched row pending at status 0.
            SyncRegisterResult result = site.Sync(7, 6);

            Assert.Equal((SyncHandlerStatus.Error, "Disabled"), (result.Status, result.StatusDescription));
            Assert.Equal(0, site.Connection.GetSQL<int>("SELECT COUNT(*) FROM t..Import_TransMain WHERE Status <> 0"));
        }
    }
}
