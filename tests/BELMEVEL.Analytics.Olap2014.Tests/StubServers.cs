/*
 * Makes the stub servers the tests use, all in one temp folder created once per run and named by
 * the STUB_SERVERS environment variable. An Analysis server is a Name.xml file with fixed
 * properties and no databases, and an integration server is a folder that packages are saved
 * under. The folder and the variable are shared by the whole process, which is why test
 * parallelization is turned off.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BELMEVEL.Analytics.Olap2014.Tests
{
    // The stand-in servers of the tests, in a temp folder that STUB_SERVERS names
    static class StubServers
    {
        internal static readonly string Folder = CreateFolder();

        static string CreateFolder()
        {
            string Folder = Path.Combine(Path.GetTempPath(), "olap2014-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("STUB_SERVERS", Folder);
            return Folder;
        }
        internal static string AnalysisServer(string Name)
        {
            // Rewrites the file on each call, so every test starts with an empty server of version
            // 12.0.2000.8, Enterprise64 edition, Multidimensional mode and Latin1_General_CI_AS
            // collation.
            File.WriteAllText(Path.Combine(Folder, Name + ".xml"),
                "<Server><Version>12.0.2000.8</Version><ProductLevel>RTM</ProductLevel><Edition>Enterprise64</Edition><ServerMode>Multidimensional</ServerMode>"
                + "<ServerProperties><ServerProperty><Name>CollationName</Name><Value>Latin1_General_CI_AS</Value></ServerProperty></ServerProperties><Databases /></Server>");
            return Name;
        }
        internal static string IntegrationServer(string Name)
        {
            Directory.CreateDirectory(Path.Combine(Folder, Name));
            return Name;
        }
        internal static string CreateScript(string DatabaseID, string DatabaseName)
        {
            // Builds an ASSL Create in the engine namespace for a database holding one dimension
            // and one cube.
            return "<Create xmlns=\"http://schemas.microsoft.com/analysisservices/2003/engine\"><ObjectDefinition><Database>"
                + "<ID>" + DatabaseID + "</ID><Name>" + DatabaseName + "</Name>"
                + "<Dimensions><Dimension><ID>Customer</ID><Name>Customer</Name></Dimension></Dimensions>"
                + "<Cubes><Cube><ID>Sales Cube</ID><Name>Sales Cube</Name></Cube></Cubes></Database></ObjectDefinition></Create>";
        }
    }
}
