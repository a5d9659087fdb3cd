/*
 * Builds a fresh temp folder holding the Analysis Server file OLAP01.xml and the Integration
 * Services folder SSIS01, points the STUB_SERVERS environment variable at it, then calls
 * DataOlap2014 against OLAP01 and prints each result. The variable and the server file must be in
 * place before the first DataOlap2014 call, because Server.Connect reads both each time it is
 * called. The XMLA script creates the Sales database first, so the later version, database, clone
 * and drop calls have a database to work on.
 */
using System;
using System.Data;
using System.IO;
using BELMEVEL.Analytics.Olap2014;

namespace Olap2014Example
{
    // Calls each public method of DataOlap2014 once, on a stand-in Analysis Server (OLAP01) and a stand-in
    // Integration Services server (SSIS01) in a temp folder that STUB_SERVERS names.
    class Program
    {
        static void Main()
        {
            string Servers = Path.Combine(Path.GetTempPath(), "olap2014-example");
            // Deleting the folder first means that no database, log line or package from an
            // earlier run is left behind.
            if (Directory.Exists(Servers))
            {
                Directory.Delete(Servers, true);
            }
            Directory.CreateDirectory(Path.Combine(Servers, "SSIS01"));
            Environment.SetEnvironmentVariable("STUB_SERVERS", Servers);
            // Server reads Version, ProductLevel, Edition, ServerMode, ServerProperties and
            // Databases from this file, and a missing element throws when it is read; the empty
            // Databases element starts the server with no database.
            File.WriteAllText(Path.Combine(Servers, "OLAP01.xml"),
                "<Server><Version>12.0.2000.8</Version><ProductLevel>RTM</ProductLevel><Edition>Enterprise64</Edition><ServerMode>Multidimensional</ServerMode>"
                + "<ServerProperties><ServerProperty><Name>CollationName</Name><Value>Latin1_General_CI_AS</Value></ServerProperty></ServerProperties><Databases /></Server>");
            string LogFile = Path.Combine(Servers, "DataOlap2014.log");
            DataOlap2014 Olap = new DataOlap2014(true, LogFile);

            string Script = "<Create xmlns=\"http://schemas.microsoft.com/analysisservices/2003/engine\"><ObjectDefinition><Database><ID>Sales</ID><Name>Sales</Name>"
                + "<Dimensions><Dimension><ID>Customer</ID><Name>Customer</Name></Dimension></Dimensions>"
                + "<Cubes><Cube><ID>Sales Cube</ID><Name>Sales Cube</Name></Cube></Cubes></Database></ObjectDefinition></Create>";
            // Results are quoted so that an empty string shows as ''.
            Console.WriteLine("RunOlapScript: '{0}'", Olap.RunOlapScript("OLAP01", Script));
            Console.WriteLine("ServerVersion: {0}", Olap.ServerVersion("OLAP01"));
            Console.WriteLine("ServerCollation: {0}", Olap.ServerCollation("OLAP01"));
            Console.WriteLine("ServerMode: {0}", Olap.ServerMode("OLAP01"));
            foreach (DataTable Table in Olap.GetDatabases("OLAP01", true).Tables)
            {
                foreach (DataRow Row in Table.Rows)
                {
                    Console.WriteLine("GetDatabases: {0}: {1}", Table.TableName, string.Join(", ", Row.ItemArray));
                }
            }
            Console.WriteLine("GetDatabaseId: {0}", Olap.GetDatabaseId("OLAP01", "Sales"));
            Console.WriteLine("CloneDatabase: '{0}'", Olap.CloneDatabase("OLAP01", "Sales", "Sales Copy"));
            Console.WriteLine("DropDatabase: '{0}'", Olap.DropDatabase("OLAP01", "Sales Copy_001"));
            string PackageName = Olap.CreatePackage("Provider=SQLOLEDB;Data Source=localhost;Initial Catalog=Belmevel_Analytics_Master",
                "Provider=SQLOLEDB;Data Source=localhost;Initial Catalog=Belmevel", "Provider=SQLOLEDB;Data Source=localhost;Initial Catalog=Belmevel_Analytics_Site1",
                "Sales_Line", 1, "Site 1", 1, 2, "01", "Cronus", "localhost", "SSIS01", false, true, "[Document No_], [Line No_]", "[Document No_], [Line No_], [Amount]");
            Console.WriteLine("CreatePackage: {0}", PackageName);
            Console.WriteLine("Log file: {0}", LogFile);
            // PackageName is joined to the SSIS01 folder by plain concatenation, with its
            // backslashes turned into this platform's separator.
            Console.WriteLine("Package file: {0}", Path.Combine(Servers, "SSIS01") + PackageName.Replace('\\', Path.DirectorySeparatorChar) + ".dtsx");
        }
    }
}
