// Stand-in for the SSIS runtime object model (Microsoft.SqlServer.Dts.Runtime) and the package store of an
// Integration Services server: only the members that DataOlap2014 uses. The server named N is the folder N under
// the folder that STUB_SERVERS names (default: stub-servers under the temp folder); its package folders are
// subfolders, and a package is saved as <path>.dtsx in the stand-in's own XML.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Microsoft.SqlServer.Dts.Tasks.ExecuteSQLTask;

namespace Microsoft.SqlServer.Dts.Runtime
{
    public enum DTSLoggingMode
    {
        UseParentSetting,
        Disabled
    }
    public enum DTSTransactionOption
    {
        Supported,
        Required
    }
    public enum DTSProtectionLevel
    {
        DontSaveSensitive,
        ServerStorage
    }
    public enum DTSExecResult
    {
        Success,
        Failure
    }

    public class Application
    {
        /// <summary>
        /// The user name and password are ignored in every Application method here, while the SSIS
        /// Application uses them to sign in to SQL Server; only the server name is used, to locate
        /// a folder.
        /// </summary>
        public bool FolderExistsOnSqlServer(string FolderPath, string ServerName, string ServerUserName, string ServerPassword)
        {
            return Directory.Exists(Locate(FolderPath, ServerName));
        }
        public void CreateFolderOnSqlServer(string ParentFolderPath, string NewFolderName, string ServerName, string ServerUserName, string ServerPassword)
        {
            string Parent = Locate(ParentFolderPath, ServerName);
            if (!Directory.Exists(Parent))
            {
                throw new Exception(string.Format("The folder '{0}' does not exist on the Integration Services server '{1}'.", ParentFolderPath, ServerName));
            }
            Directory.CreateDirectory(Path.Combine(Parent, NewFolderName));
        }
        public bool ExistsOnSqlServer(string PackagePath, string ServerName, string ServerUserName, string ServerPassword)
        {
            return File.Exists(Locate(PackagePath, ServerName) + ".dtsx");
        }
        public void RemoveFromSqlServer(string PackagePath, string ServerName, string ServerUserName, string ServerPassword)
        {
            File.Delete(Locate(PackagePath, ServerName) + ".dtsx");
        }
        /// <summary>
        /// The events argument is ignored in this stub, so no save events are raised, unlike SSIS,
        /// which reports them through that handler.
        /// </summary>
        public void SaveToSqlServerAs(Package Package, object Events, string PackagePath, string ServerName, string ServerUserName, string ServerPassword)
        {
            string FileName = Locate(PackagePath, ServerName) + ".dtsx";
            if (!Directory.Exists(Path.GetDirectoryName(FileName)))
            {
                throw new Exception(string.Format("The folder of the package '{0}' does not exist on the Integration Services server '{1}'.", PackagePath, ServerName));
            }
            Package.ToXml().Save(FileName);
        }

        // The path of a folder or package of the server, such as "\BELMEVEL Analytics\Site 1", as a path under its folder
        static string Locate(string StorePath, string ServerName)
        {
            string Folder = Environment.GetEnvironmentVariable("STUB_SERVERS") ?? Path.Combine(Path.GetTempPath(), "stub-servers");
            string ServerFolder = Path.Combine(Folder, ServerName);
            if (!Directory.Exists(ServerFolder))
            {
                throw new Exception(string.Format("Failed to connect to the Integration Services service on '{0}'.", ServerName));
            }
            return Path.Combine(new[] { ServerFolder }.Concat(StorePath.Split('\\', StringSplitOptions.RemoveEmptyEntries)).ToArray());
        }
    }

    public class Package
    {
        public string Name { get; set; }
        public bool DelayValidation { get; set; }
        public DTSLoggingMode LoggingMode { get; set; }
        public DTSTransactionOption TransactionOption { get; set; }
        public DTSProtectionLevel ProtectionLevel { get; set; }
        public Variables Variables { get; } = new Variables();
        public Connections Connections { get; } = new Connections();
        public Executables Executables { get; } = new Executables();
        public PrecedenceConstraints PrecedenceConstraints { get; } = new PrecedenceConstraints();

        internal XElement ToXml()
        {
            return new XElement("Package",
                new XAttribute("Name", Name), new XAttribute("DelayValidation", DelayValidation), new XAttribute("LoggingMode", LoggingMode),
                new XAttribute("TransactionOption", TransactionOption), new XAttribute("ProtectionLevel", ProtectionLevel),
                Variables.Select(Item => new XElement("Variable", new XAttribute("Namespace", Item.Namespace), new XAttribute("Name", Item.Name), new XAttribute("Value", Item.Value))),
                Connections.Select(Item => new XElement("ConnectionManager", new XAttribute("Name", Item.Name), new XAttribute("Description", Item.Description),
                    new XAttribute("ConnectionString", Item.ConnectionString ?? string.Empty), new XAttribute("ID", Item.ID))),
                Executables.Select(Item => Item.ToXml()),
                PrecedenceConstraints.Select(Item => new XElement("PrecedenceConstraint", new XAttribute("From", Item.PrecedenceExecutable.Name),
                    new XAttribute("To", Item.ConstrainedExecutable.Name), new XAttribute("Value", Item.Value))));
        }
    }

    public class Variable
    {
        public string Name { get; set; }
        public string Namespace { get; set; }
        public object Value { get; set; }
    }
    public class Variables : List<Variable>
    {
        /// <summary>
        /// ReadOnly is ignored in this stub, so the variable stays writable, unlike SSIS, which
        /// creates a read-only variable when it is true.
        /// </summary>
        public Variable Add(string Name, bool ReadOnly, string Namespace, object Value)
        {
            Variable Item = new Variable { Name = Name, Namespace = Namespace, Value = Value };
            Add(Item);
            return Item;
        }
    }

    public class ConnectionManager
    {
        public string ID { get; } = Guid.NewGuid().ToString("B").ToUpperInvariant();
        public string Name { get; set; }
        public string Description { get; set; }
        public string ConnectionString { get; set; }
    }
    public class Connections : List<ConnectionManager>
    {
        /// <summary>
        /// The connection type is ignored in this stub, and a plain manager with no type is
        /// created, unlike SSIS, which creates a connection manager of the named type.
        /// </summary>
        public ConnectionManager Add(string ConnectionType)
        {
            ConnectionManager Item = new ConnectionManager();
            Add(Item);
            return Item;
        }
        public ConnectionManager this[string Name]
        {
            get { return Find(Item => Item.Name == Name) ?? throw new Exception(string.Format("The connection '{0}' is not found.", Name)); }
        }
    }

    public abstract class Executable
    {
        public string Name { get; set; }

        internal abstract XElement ToXml();
    }
    public class TaskHost : Executable
    {
        public object InnerObject { get; }
        public DtsProperties Properties { get; }

        internal TaskHost(object InnerObject)
        {
            this.InnerObject = InnerObject;
            Properties = new DtsProperties(InnerObject);
        }
        internal override XElement ToXml()
        {
            return new XElement("Executable", new XAttribute("Name", Name), InnerObject is MainPipe Pipe ? Pipe.ToXml() : ((IDTSExecuteSQL)InnerObject).ToXml());
        }
    }
    public class Executables : List<Executable>
    {
        /// <summary>
        /// Only the SQL task and pipeline task monikers are accepted in this stub, and any other
        /// throws, while SSIS can add any task that is installed.
        /// </summary>
        public Executable Add(string Moniker)
        {
            object InnerObject;
            switch (Moniker)
            {
                case "STOCK:SQLTask":
                    InnerObject = new IDTSExecuteSQL();
                    break;
                case "STOCK:PipelineTask":
                    InnerObject = new MainPipe();
                    break;
                default:
                    throw new Exception(string.Format("The task '{0}' is not installed.", Moniker));
            }
            TaskHost Item = new TaskHost(InnerObject);
            Add(Item);
            return Item;
        }
    }

    // The properties of a task host are those of its inner task
    public class DtsProperties
    {
        readonly object InnerObject;

        internal DtsProperties(object InnerObject)
        {
            this.InnerObject = InnerObject;
        }
        public DtsProperty this[string Name]
        {
            get { return new DtsProperty(InnerObject.GetType().GetProperty(Name) ?? throw new Exception(string.Format("The property '{0}' is not found.", Name))); }
        }
    }
    public class DtsProperty
    {
        readonly PropertyInfo Info;

        internal DtsProperty(PropertyInfo Info)
        {
            this.Info = Info;
        }
        public void SetValue(object Object, object Value)
        {
            Info.SetValue(((TaskHost)Object).InnerObject, Value);
        }
    }

    public class PrecedenceConstraint
    {
        public Executable PrecedenceExecutable { get; set; }
        public Executable ConstrainedExecutable { get; set; }
        public DTSExecResult Value { get; set; }
    }
    public class PrecedenceConstraints : List<PrecedenceConstraint>
    {
        public PrecedenceConstraint Add(Executable From, Executable To)
        {
            PrecedenceConstraint Item = new PrecedenceConstraint { PrecedenceExecutable = From, ConstrainedExecutable = To };
            Add(Item);
            return Item;
        }
    }

    public class BreakpointTarget
    {
    }
    public interface IDTSComponentEvents
    {
        void FireBreakpointHit(BreakpointTarget breakpointTarget);
        void FireCustomEvent(string eventName, string eventText, ref object[] arguments, string subComponent, ref bool fireAgain);
        bool FireError(int errorCode, string subComponent, string description, string helpFile, int helpContext);
        void FireInformation(int informationCode, string subComponent, string description, string helpFile, int helpContext, ref bool fireAgain);
        void FireProgress(string progressDescription, int percentComplete, int progressCountLow, int progressCountHigh, string subComponent, ref bool fireAgain);
        bool FireQueryCancel();
        void FireWarning(int warningCode, string subComponent, string description, string helpFile, int helpContext);
    }

    // The pipeline takes the managed events handler and connection managers as they are
    public static class DtsConvert
    {
        public static IDTSComponentEvents GetExtendedInterface(IDTSComponentEvents Events)
        {
            return Events;
        }
        public static ConnectionManager GetExtendedInterface(ConnectionManager Manager)
        {
            return Manager;
        }
    }
}

namespace Microsoft.SqlServer.Dts.Runtime.Wrapper
{
    public enum DataType
    {
        DT_I4 = 3
    }
}
