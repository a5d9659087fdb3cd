/*
 * Tests DataOlap2014's Analysis Services calls against stub servers, one per test, each under the
 * test's own name. Every test first writes a fresh server file through StubServers.AnalysisServer,
 * and ServerWithSales also seeds it with one database: ID SalesId, name Sales, one Customer
 * dimension and one Sales Cube. The calls then go through a single DataOlap2014 with logging off.
 * Script errors come back as a returned string, while calls on a missing server or database throw.
 * Rows flattens a result table so whole tables compare as string arrays.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace BELMEVEL.Analytics.Olap2014.Tests
{
    public class AnalysisServicesTests
    {
        /// <summary>
        /// Logging is off and there is no log file, so these tests leave nothing beside the stub
        /// server files.
        /// </summary>
        readonly DataOlap2014 Olap = new DataOlap2014(false, null);

        string ServerWithSales(string Name)
        {
            string Server = StubServers.AnalysisServer(Name);
            // An empty string from RunOlapScript means the script ran without error, so the
            // database is known to exist before the test goes on.
            Assert.Equal(string.Empty, Olap.RunOlapScript(Server, StubServers.CreateScript("SalesId", "Sales")));
            return Server;
        }
        static string[] Rows(DataTable Table)
        {
            // Joins each row's values with "/", so a row holding Sales and Customer becomes
            // "Sales/Customer".
            return Table.Rows.Cast<DataRow>().Select(Row => string.Join("/", Row.ItemArray)).ToArray();
        }

        [Fact]
        public void ServerPropertiesComeFromTheServer()
        {
            string Server = StubServers.AnalysisServer("Properties");

            Assert.Equal("12.0.2000.8,RTM,Enterprise (64-bit)", Olap.ServerVersion(Server));
            Assert.Equal("Latin1_General_CI_AS", Olap.ServerCollation(Server));
            Assert.Equal("Multidimensional", Olap.ServerMode(Server));
            // A server name with no stub file throws, and the message quotes the name.
            Assert.Contains("'Unreachable'", Assert.Throws<Exception>(() => Olap.ServerMode("Unreachable")).Message);
        }

        [Fact]
        public void RunOlapScriptCreatesADatabaseOnce()
        {
            string Server = ServerWithSales("Script");

            // A second Create with the same ID is reported in the returned string instead of being
            // thrown.
            Assert.Contains("'SalesId' already exists", Olap.RunOlapScript(Server, StubServers.CreateScript("SalesId", "Sales")));
        }

        [Fact]
        public void RunOlapScriptReturnsTheErrorOfEachFailingCommand()
        {
            string Server = StubServers.AnalysisServer("ScriptErrors");
            // Alter on the missing A without AllowCreate fails, Alter B with AllowCreate creates
            // B, Delete of the missing C fails, and Process is refused, so three errors are
            // expected, one per line, in command order.
            string Batch = "<Batch><Alter><Object><DatabaseID>A</DatabaseID></Object><ObjectDefinition><Database><Name>A</Name></Database></ObjectDefinition></Alter>"
                + "<Alter AllowCreate=\"true\"><Object><DatabaseID>B</DatabaseID></Object><ObjectDefinition><Database><Name>B</Name></Database></ObjectDefinition></Alter>"
                + "<Delete><Object><DatabaseID>C</DatabaseID></Object></Delete><Process /></Batch>";

            string[] Errors = Olap.RunOlapScript(Server, Batch).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(3, Errors.Length);
            Assert.Contains("'A' cannot be found", Errors[0]);
            Assert.Contains("'C' cannot be found", Errors[1]);
            Assert.Contains("'Process'", Errors[2]);
            Assert.Equal("B", Olap.GetDatabaseId(Server, "B"));
            // Unparsable XML also comes back as a non-empty error string rather than an exception.
            Assert.NotEqual(string.Empty, Olap.RunOlapScript(Server, "<Batch>"));
        }

        [Fact]
        public void GetDatabasesListsTheDatabasesAndOnRequestTheirObjects()
        {
            string Server = ServerWithSales("Databases");

            // With false only the OlapDatabases table is filled, one row per database name.
            DataSet Databases = Olap.GetDatabases(Server, false);
            Assert.Equal(new[] { "Sales" }, Rows(Databases.Tables["OlapDatabases"]));
            Assert.Single(Databases.Tables);
            DataSet AllObjects = Olap.GetDatabases(Server, true);
            Assert.Equal(new[] { "Sales/Customer" }, Rows(AllObjects.Tables["OlapDimensions"]));
            Assert.Equal(new[] { "Sales/Sales Cube" }, Rows(AllObjects.Tables["OlapCubes"]));
        }

        [Fact]
        public void GetDatabaseIdFindsTheIdByName()
        {
            string Server = ServerWithSales("DatabaseId");

            Assert.Equal("SalesId", Olap.GetDatabaseId(Server, "Sales"));
            // An unknown name gives an empty string, not an exception.
            Assert.Equal(string.Empty, Olap.GetDatabaseId(Server, "Unknown"));
        }

        [Fact]
        public void CloneDatabaseNumbersEachCopyFromTheNewName()
        {
            string Server = ServerWithSales("Clone");

            // Copies are numbered per new name, so two clones to Copy give Copy_001 and Copy_002.
            // A null new name uses the source name plus _Backup_, an 8-digit date and a 6-digit
            // time.
            Olap.CloneDatabase(Server, "Sales", "Copy");
            Olap.CloneDatabase(Server, "Sales", "Copy");
            Olap.CloneDatabase(Server, "Sales", null);

            DataSet AllObjects = Olap.GetDatabases(Server, true);
            string[] Names = Rows(AllObjects.Tables["OlapDatabases"]);
            Assert.Equal(new[] { "Sales", "Copy_001", "Copy_002" }, Names.Take(3));
            Assert.Matches(@"^Sales_Backup_\d{8}_\d{6}_001$", Names[3]);
            // Each copy carries the source's dimension and cube, listed in the same order as the
            // databases.
            Assert.Equal(Names.Select(Name => Name + "/Customer"), Rows(AllObjects.Tables["OlapDimensions"]));
            Assert.Equal(Names.Select(Name => Name + "/Sales Cube"), Rows(AllObjects.Tables["OlapCubes"]));
            Assert.Equal("Copy_002", Olap.GetDatabaseId(Server, "Copy_002"));
        }

        [Fact]
        public void DropDatabaseRemovesTheDatabase()
        {
            string Server = ServerWithSales("Drop");

            Olap.DropDatabase(Server, "Sales");

            // DropDatabase finds the database by name, not by its SalesId ID.
            Assert.Equal(0, Olap.GetDatabases(Server, false).Tables[0].Rows.Count);
        }
    }
}
