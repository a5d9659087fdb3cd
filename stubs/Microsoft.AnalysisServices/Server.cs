// Stand-in for AMO (Microsoft.AnalysisServices) and the Analysis Services server behind it: only the members that
// DataOlap2014 calls. The Analysis Server named N is the file N.xml in the folder that STUB_SERVERS names
// (default: stub-servers under the temp folder); it is read at Connect and written at each change.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.AnalysisServices
{
    public enum UpdateOptions
    {
        Default,
        ExpandFull
    }

    public class Server
    {
        string FileName;
        XElement Root;

        public DatabaseCollection Databases { get; private set; }
        public string Version { get { return Root.Element("Version").Value; } }
        public string ProductLevel { get { return Root.Element("ProductLevel").Value; } }
        public string Edition { get { return Root.Element("Edition").Value; } }
        public string ServerMode { get { return Root.Element("ServerMode").Value; } }
        public Dictionary<string, ServerProperty> ServerProperties
        {
            get
            {
                return Root.Element("ServerProperties").Elements("ServerProperty")
                    .Select(Property => new ServerProperty { Name = Property.Element("Name").Value, Value = Property.Element("Value").Value })
                    .ToDictionary(Property => Property.Name);
            }
        }

        public void Connect(string ConnectionString)
        {
            string Folder = Environment.GetEnvironmentVariable("STUB_SERVERS") ?? Path.Combine(Path.GetTempPath(), "stub-servers");
            string ServerFile = Path.Combine(Folder, ConnectionString + ".xml");
            if (!File.Exists(ServerFile))
            {
                throw new Exception(string.Format("A connection cannot be made to the Analysis Server '{0}'. Ensure that the server is running.", ConnectionString));
            }
            FileName = ServerFile;
            Root = XElement.Load(FileName);
            Databases = new DatabaseCollection(this);
            foreach (XElement Element in Root.Element("Databases").Elements("Database"))
            {
                Databases.Add(Database.FromXml(Element));
            }
        }
        public void Disconnect()
        {
            FileName = null;
            Root = null;
            Databases = null;
        }

        internal void Write(Database Database, bool Remove)
        {
            Root.Element("Databases").Elements("Database").Where(Element => Element.Element("ID").Value == Database.ID).Remove();
            if (!Remove)
            {
                Root.Element("Databases").Add(Database.ToXml());
            }
            Root.Save(FileName);
        }

        /// <summary>
        /// Runs an XMLA Create, Alter or Delete of a database, or a Batch of them; one result a command.
        /// </summary>
        public XmlaResultCollection Execute(string Command)
        {
            XmlaResultCollection Results = new XmlaResultCollection();
            XElement Script;
            try
            {
                Script = XElement.Parse(Command);
            }
            catch (XmlException ex)
            {
                Results.Add(new XmlaResult(ex.Message));
                return Results;
            }
            IEnumerable<XElement> Commands = Script.Name.LocalName == "Batch" ? Script.Elements() : new[] { Script };
            foreach (XElement Element in Commands)
            {
                Results.Add(new XmlaResult(RunCommand(Element)));
            }
            return Results;
        }
        string RunCommand(XElement Command)
        {
            string Name = Command.Name.LocalName;
            XElement Definition = Child(Child(Command, "ObjectDefinition"), "Database");
            string DatabaseID = Name == "Create" ? Child(Definition, "ID")?.Value : Child(Child(Command, "Object"), "DatabaseID")?.Value;
            Database Existing = Databases.FirstOrDefault(Db => Db.ID == DatabaseID);
            switch (Name)
            {
                case "Create":
                    if (Existing != null && (string)Command.Attribute("AllowOverwrite") != "true")
                    {
                        return string.Format("The database with the ID of '{0}' already exists on the '{1}' server.", DatabaseID, Path.GetFileNameWithoutExtension(FileName));
                    }
                    break;
                case "Alter":
                    if (Existing == null && (string)Command.Attribute("AllowCreate") != "true")
                    {
                        return string.Format("The database with the ID of '{0}' cannot be found.", DatabaseID);
                    }
                    break;
                case "Delete":
                    if (Existing == null)
                    {
                        return string.Format("The database with the ID of '{0}' cannot be found.", DatabaseID);
                    }
                    Existing.Drop();
                    return null;
                default:
                    return string.Format("The '{0}' command is not supported by this Analysis Server.", Name);
            }
            if (Definition == null)
            {
                return string.Format("The {0} command has no database definition.", Name);
            }
            Database Created = Database.FromXml(Definition);
            Created.ID = DatabaseID;
            if (Existing != null)
            {
                Databases.Remove(Existing);
            }
            Databases.Add(Created);
            Created.Update(UpdateOptions.ExpandFull);
            return null;
        }
        internal static XElement Child(XElement Parent, string LocalName)
        {
            return Parent?.Elements().FirstOrDefault(Element => Element.Name.LocalName == LocalName);
        }
    }

    public class ServerProperty
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class NamedComponent
    {
        public string ID { get; set; }
        public string Name { get; set; }

        internal XElement ToXml(string Tag)
        {
            return new XElement(Tag, new XElement("ID", ID), new XElement("Name", Name));
        }
        internal static T FromXml<T>(XElement Element) where T : NamedComponent, new()
        {
            return new T { ID = Server.Child(Element, "ID")?.Value, Name = Server.Child(Element, "Name")?.Value };
        }
    }
    public class Dimension : NamedComponent
    {
    }
    public class Cube : NamedComponent
    {
    }

    public class Database : NamedComponent
    {
        internal Server Parent;
        public List<Dimension> Dimensions { get; } = new List<Dimension>();
        public List<Cube> Cubes { get; } = new List<Cube>();

        public Database Clone()
        {
            return FromXml(ToXml());
        }
        /// <summary>
        /// Options is ignored here, and the whole database with its dimensions and cubes is saved
        /// each time; in AMO only ExpandFull sends the dependent objects along with the database.
        /// </summary>
        public void Update(UpdateOptions Options)
        {
            Parent.Write(this, false);
        }
        public void Drop()
        {
            Parent.Write(this, true);
            Parent.Databases.Remove(this);
        }

        internal static Database FromXml(XElement Element)
        {
            Database Db = FromXml<Database>(Element);
            Db.Dimensions.AddRange(Components<Dimension>(Element, "Dimensions"));
            Db.Cubes.AddRange(Components<Cube>(Element, "Cubes"));
            return Db;
        }
        static IEnumerable<T> Components<T>(XElement Element, string Collection) where T : NamedComponent, new()
        {
            return (Server.Child(Element, Collection)?.Elements() ?? Enumerable.Empty<XElement>())
                .Select(FromXml<T>);
        }
        internal XElement ToXml()
        {
            XElement Element = ToXml("Database");
            Element.Add(new XElement("Dimensions", Dimensions.Select(Part => Part.ToXml("Dimension"))),
                new XElement("Cubes", Cubes.Select(Part => Part.ToXml("Cube"))));
            return Element;
        }
    }

    public class DatabaseCollection : List<Database>
    {
        readonly Server Parent;

        internal DatabaseCollection(Server Parent)
        {
            this.Parent = Parent;
        }
        public Database this[string Name]
        {
            get { return Find(Db => Db.Name == Name); }
        }
        public bool ContainsName(string Name)
        {
            return this[Name] != null;
        }
        public new void Add(Database Item)
        {
            Item.Parent = Parent;
            base.Add(Item);
        }
    }

    public class XmlaResultCollection : List<XmlaResult>
    {
    }
    public class XmlaResult
    {
        public List<XmlaMessage> Messages { get; } = new List<XmlaMessage>();

        internal XmlaResult(string Error)
        {
            if (Error != null)
            {
                Messages.Add(new XmlaError { Description = Error });
            }
        }
    }
    public class XmlaMessage
    {
        public string Description { get; set; }
    }
    public class XmlaError : XmlaMessage
    {
    }
}
