/*
 * Checks the extract package that CreatePackage saves under a stub integration server folder. The
 * test loads the .dtsx XML and checks the step names, each step's script against
 * GlobalHelper.GetScript, the success and failure constraints, the variable bindings and the
 * Company_Id column. It also checks that an existing file is kept unless replacement is requested,
 * and that an empty source connection throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BELMEVEL.Analytics.Utilities;
using Xunit;

namespace BELMEVEL.Analytics.Olap2014.Tests
{
    public class PackageTests
    {
        const string Source = "Provider=SQLOLEDB;Data Source=localhost;Initial Catalog=Belmevel";
        readonly DataOlap2014 Olap = new DataOlap2014(false, null);

        string CreatePackage(string Server, string SourceConnection, bool ReCreatePackage)
        {
            return Olap.CreatePackage("Provider=SQLOLEDB;Initial Catalog=Master", SourceConnection, "Provider=SQLOLEDB;Initial Catalog=Site", "Sales_Line",
                1, "Main/North", 1, 2, "01", "Cronus", "localhost", Server, ReCreatePackage, true, "[No_]", "[No_], [Amount]");
        }
        static string PackageFile(string Server, string PackageName)
        {
            // The package name begins with a backslash and each backslash becomes a folder
            // separator, so the file lands under Folder/Server/BELMEVEL Analytics/... with a .dtsx
            // extension.
            return Path.Combine(StubServers.Folder, Server) + PackageName.Replace('\\', Path.DirectorySeparatorChar) + ".dtsx";
        }
        static string Attribute(XElement Element, string Name)
        {
            return (string)Element.Attribute(Name);
        }
        static XElement Property(XElement Parent, string Name)
        {
            return Parent.Descendants("Property").First(Item => Attribute(Item, "Name") == Name);
        }

        [Fact]
        public void CreatePackageSavesTheExtractPackageInItsFolder()
        {
            string Server = StubServers.IntegrationServer("Package");

            string PackageName = CreatePackage(Server, Source, false);

            // The "/" in Main/North becomes "_" in the folder name.
            Assert.Equal(@"\BELMEVEL Analytics\Main_North\Company 01 - Cronus\Sales_Line", PackageName);
            XElement Package = XElement.Load(PackageFile(Server, PackageName));
            XElement[] Steps = Package.Elements("Executable").ToArray();
            string[] Numbers = Steps.Select(Step => Attribute(Step, "Name").Split(" - ")[0]).ToArray();
            // There are 13 steps, Step 01 to Step 13, then one error step for each. The number is
            // the part of the name before " - ".
            Assert.Equal(Enumerable.Range(1, 13).Select(Step => $"Step {Step:00}").Concat(Enumerable.Range(1, 13).Select(Step => $"Step {Step:00} Error")), Numbers);
            // The steps run the scripts in the order of ScriptType; the version check is for the master company
            for (int Step = 0; Step < 13; Step++)
            {
                // Execute SQL steps keep their script in a SqlStatementSource element. The other
                // steps have none, and their script is read from the SqlCommand property instead.
                XElement Script = Steps[Step].Descendants("SqlStatementSource").SingleOrDefault();
                Assert.Equal(GlobalHelper.GetScript((ScriptType)Step, "Sales_Line", 1, Step == 0 ? 1 : 2, "[No_], [Amount]", "[No_]", "01"),
                    Script != null ? Script.Value : Attribute(Property(Steps[Step], "SqlCommand"), "Value"));
            }

            XElement[] Constraints = Package.Elements("PrecedenceConstraint").ToArray();
            // 12 success constraints chain the 13 steps in order. Each failure constraint runs
            // from a step to its own error step, matched by the 7-character "Step NN" prefix.
            Assert.Equal(12, Constraints.Count(Item => Attribute(Item, "Value") == "Success"));
            Assert.All(Constraints.Where(Item => Attribute(Item, "Value") == "Failure"), Item => Assert.StartsWith(Attribute(Item, "From").Substring(0, 7) + " Error", Attribute(Item, "To")));
            Assert.Equal(13, Constraints.Count(Item => Attribute(Item, "Value") == "Failure"));

            // Bindings are listed in document order, so each binding's step number also checks
            // which step carries it.
            Assert.Equal(new[] { "Step 04 User::LastTimeStamp", "Step 06 User::MaxTimeStamp", "Step 11 User::HistoryType", "Step 12 User::HistoryPeriod" },
                Package.Descendants("ResultBinding").Select(Item => Attribute(Item.Parent.Parent, "Name").Substring(0, 7) + " " + Attribute(Item, "Variable")));
            Assert.Equal(new[] { "Step 09 User::MaxTimeStamp 0", "Step 13 User::HistoryType 0", "Step 13 User::HistoryPeriod 1" },
                Package.Descendants("ParameterBinding").Select(Item => Attribute(Item.Parent.Parent, "Name").Substring(0, 7) + " " + Attribute(Item, "Variable") + " " + Attribute(Item, "Name")));

            // Steps[4] is Step 05, whose single derived column adds Company_Id with the constant
            // 2, the company value the non-master scripts receive.
            XElement CompanyId = Steps[4].Descendants("OutputColumn").Single();
            Assert.Equal("Company_Id", Attribute(CompanyId, "Name"));
            Assert.Equal("2", Attribute(Property(CompanyId, "Expression"), "Value"));
            Assert.Equal("Company_Id", Attribute(Steps[4].Descendants("InputColumn").Single(Item => Attribute(Item, "Name") == "Company_Id"), "ExternalColumn"));
        }

        [Fact]
        public void ExistingPackageIsReplacedOnlyWhenAsked()
        {
            string Server = StubServers.IntegrationServer("Recreate");
            string FileName = PackageFile(Server, CreatePackage(Server, Source, false));
            // Overwriting the file with a stub marks it, so the next calls show whether it was
            // replaced.
            File.WriteAllText(FileName, "<Package />");

            CreatePackage(Server, Source, false);
            Assert.Equal("<Package />", File.ReadAllText(FileName));
            CreatePackage(Server, Source, true);
            // 26 executables means 13 steps plus 13 error steps, so the file was rebuilt.
            Assert.Equal(26, XElement.Load(FileName).Elements("Executable").Count());
        }

        [Fact]
        public void EmptySourceConnectionThrowsTheDataFlowError()
        {
            string Server = StubServers.IntegrationServer("NoSource");

            Exception Error = Assert.Throws<Exception>(() => CreatePackage(Server, string.Empty, false));

            // The failure surfaces as an exception naming the Belmevel_Source connection manager
            // of the OLE DB source.
            Assert.Equal("The connection manager 'Belmevel_Source' of 'Ole DB Source' has no connection string.", Error.Message);
        }
    }
}
