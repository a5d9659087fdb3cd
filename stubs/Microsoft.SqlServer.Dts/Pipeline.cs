// Stand-in for the SSIS data flow object model (Microsoft.SqlServer.Dts.Pipeline.Wrapper): only the members that
// DataOlap2014 uses. It keeps the components' metadata and reads no database.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SqlServer.Dts.Runtime;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;

namespace Microsoft.SqlServer.Dts.Pipeline.Wrapper
{
    public enum DTSUsageType
    {
        UT_READONLY
    }

    public class MainPipe
    {
        int LastID;

        public IDTSComponentEvents Events { get; set; }
        public PipelineCollection<IDTSComponentMetaData100> ComponentMetaDataCollection { get; }
        public PipelineCollection<IDTSPath100> PathCollection { get; } = new PipelineCollection<IDTSPath100>(() => new IDTSPath100());

        public MainPipe()
        {
            ComponentMetaDataCollection = new PipelineCollection<IDTSComponentMetaData100>(() => new IDTSComponentMetaData100(this));
        }
        internal int NewID()
        {
            return ++LastID;
        }
        internal XElement ToXml()
        {
            return new XElement("DataFlow", ComponentMetaDataCollection.Select(Component => Component.ToXml()),
                PathCollection.Select(Item => new XElement("Path", new XAttribute("From", Item.StartPoint.Component.Name), new XAttribute("To", Item.EndPoint.Component.Name))));
        }
    }
    public class PipelineCollection<T> : List<T>
    {
        readonly Func<T> Create;

        internal PipelineCollection(Func<T> Create)
        {
            this.Create = Create;
        }
        public T New()
        {
            T Item = Create();
            Add(Item);
            return Item;
        }
    }

    public class IDTSComponentMetaData100
    {
        internal readonly MainPipe Pipe;
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>();

        public string Name { get; set; }
        public string ComponentClassID { get; set; }
        public bool ValidateExternalMetadata { get; set; }
        public List<IDTSInput100> InputCollection { get; } = new List<IDTSInput100>();
        public List<IDTSOutput100> OutputCollection { get; } = new List<IDTSOutput100>();
        public List<IDTSRuntimeConnection100> RuntimeConnectionCollection { get; } = new List<IDTSRuntimeConnection100>();

        internal IDTSComponentMetaData100(MainPipe Pipe)
        {
            this.Pipe = Pipe;
        }
        public CManagedComponentWrapper Instantiate()
        {
            return new CManagedComponentWrapper(this);
        }
        internal XElement ToXml()
        {
            return new XElement("Component", new XAttribute("Name", Name), new XAttribute("ClassID", ComponentClassID), PropertiesXml(Properties),
                RuntimeConnectionCollection.Select(Item => new XElement("RuntimeConnection", new XAttribute("ConnectionManagerID", Item.ConnectionManagerID ?? string.Empty))),
                OutputCollection.SelectMany(Output => Output.OutputColumnCollection).Select(Column => new XElement("OutputColumn",
                    new XAttribute("Name", Column.Name), new XAttribute("DataType", Column.DataType), PropertiesXml(Column.Properties))),
                InputCollection.SelectMany(Input => Input.InputColumnCollection.Select(Column => new XElement("InputColumn", new XAttribute("Name", Column.Name),
                    new XAttribute("ExternalColumn", Input.ExternalMetadataColumnCollection.Find(External => External.ID == Column.ExternalMetadataColumnID)?.Name ?? string.Empty)))));
        }
        static IEnumerable<XElement> PropertiesXml(Dictionary<string, object> Properties)
        {
            return Properties.Select(Item => new XElement("Property", new XAttribute("Name", Item.Key), new XAttribute("Value", Item.Value)));
        }
    }

    public class IDTSRuntimeConnection100
    {
        public ConnectionManager ConnectionManager { get; set; }
        public string ConnectionManagerID { get; set; }
    }

    public class IDTSOutput100
    {
        public int ID { get; internal set; }
        internal IDTSComponentMetaData100 Component;
        internal readonly List<IDTSOutputColumn100> OutputColumnCollection = new List<IDTSOutputColumn100>();
    }
    public class IDTSOutputColumn100
    {
        public int ID { get; internal set; }
        internal int LineageID;
        internal string Name;
        internal DataType DataType;
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>();
    }

    public class IDTSInput100
    {
        public int ID { get; internal set; }
        public bool HasSideEffects { get; set; }
        public IDTSExternalMetadataColumnCollection100 ExternalMetadataColumnCollection { get; } = new IDTSExternalMetadataColumnCollection100();
        internal IDTSComponentMetaData100 Component;
        internal IDTSOutput100 Upstream;
        internal readonly List<IDTSInputColumn100> InputColumnCollection = new List<IDTSInputColumn100>();

        // The virtual input is the columns of the output that a path joins to this input
        public IDTSVirtualInput100 GetVirtualInput()
        {
            IDTSVirtualInput100 Virtual = new IDTSVirtualInput100();
            if (Upstream != null)
            {
                Virtual.VirtualInputColumnCollection.AddRange(Upstream.OutputColumnCollection.Select(Column => new IDTSVirtualInputColumn100 { LineageID = Column.LineageID, Name = Column.Name }));
            }
            return Virtual;
        }
    }
    public class IDTSInputColumn100
    {
        public int ID { get; internal set; }
        public string Name { get; internal set; }
        internal int LineageID;
        internal int ExternalMetadataColumnID;
    }
    public class IDTSVirtualInput100
    {
        public IDTSVirtualInputColumnCollection100 VirtualInputColumnCollection { get; } = new IDTSVirtualInputColumnCollection100();
    }
    public class IDTSVirtualInputColumnCollection100 : List<IDTSVirtualInputColumn100>
    {
    }
    public class IDTSVirtualInputColumn100
    {
        public int LineageID { get; internal set; }
        internal string Name;
    }
    public class IDTSExternalMetadataColumn100
    {
        public int ID { get; internal set; }
        internal string Name;
    }
    public class IDTSExternalMetadataColumnCollection100 : List<IDTSExternalMetadataColumn100>
    {
        public bool IsUsed { get; set; } = true;

        public IDTSExternalMetadataColumn100 this[string Name]
        {
            get { return Find(Column => Column.Name == Name) ?? throw new Exception(string.Format("The external metadata column '{0}' is not found.", Name)); }
        }
    }

    public class IDTSPath100
    {
        internal IDTSOutput100 StartPoint;
        internal IDTSInput100 EndPoint;

        /// <summary>
        /// Only links the two ends; the real method also notifies both components that the path was
        /// attached.
        /// </summary>
        public void AttachPathAndPropagateNotifications(IDTSOutput100 Output, IDTSInput100 Input)
        {
            StartPoint = Output;
            EndPoint = Input;
            Input.Upstream = Output;
        }
    }

    public interface IDTSDesigntimeComponent100
    {
        void ProvideComponentProperties();
        void SetComponentProperty(string PropertyName, object PropertyValue);
        void AcquireConnections(object Transaction);
        void ReinitializeMetaData();
        void ReleaseConnections();
        IDTSOutputColumn100 InsertOutputColumnAt(int OutputID, int OutputColumnIndex, string Name, string Description);
        void SetOutputColumnDataTypeProperties(int OutputID, int OutputColumnID, DataType DataType, int Length, int Precision, int Scale, int CodePage);
        void SetOutputColumnProperty(int OutputID, int OutputColumnID, string PropertyName, object PropertyValue);
    }

    // The design-time side of the OLE DB source, the derived column and the OLE DB destination
    public class CManagedComponentWrapper : IDTSDesigntimeComponent100
    {
        readonly IDTSComponentMetaData100 Meta;

        internal CManagedComponentWrapper(IDTSComponentMetaData100 Meta)
        {
            this.Meta = Meta;
        }
        /// <summary>
        /// Makes no custom properties and no error outputs, unlike the real OLE DB source, derived
        /// column and OLE DB destination, which create both.
        /// </summary>
        public void ProvideComponentProperties()
        {
            if (Meta.ComponentClassID != "DTSAdapter.OleDbSource")
            {
                Meta.InputCollection.Add(new IDTSInput100 { ID = Meta.Pipe.NewID(), Component = Meta });
            }
            if (Meta.ComponentClassID != "DTSAdapter.OleDbDestination")
            {
                Meta.OutputCollection.Add(new IDTSOutput100 { ID = Meta.Pipe.NewID(), Component = Meta });
            }
            if (Meta.ComponentClassID != "DTSTransform.DerivedColumn")
            {
                Meta.RuntimeConnectionCollection.Add(new IDTSRuntimeConnection100());
            }
        }
        public void SetComponentProperty(string PropertyName, object PropertyValue)
        {
            Meta.Properties[PropertyName] = PropertyValue;
        }
        /// <summary>
        /// Only checks the connection managers, opens no connection and ignores Transaction,
        /// whereas the real components connect to their database here.
        /// </summary>
        public void AcquireConnections(object Transaction)
        {
            foreach (IDTSRuntimeConnection100 Connection in Meta.RuntimeConnectionCollection)
            {
                if (Connection.ConnectionManager == null)
                {
                    Fail(string.Format("The runtime connection of '{0}' has no connection manager.", Meta.Name));
                }
                if (string.IsNullOrEmpty(Connection.ConnectionManager.ConnectionString))
                {
                    Fail(string.Format("The connection manager '{0}' of '{1}' has no connection string.", Connection.ConnectionManager.Name, Meta.Name));
                }
            }
        }
        // The stand-in takes the table to match the columns that reach each input
        public void ReinitializeMetaData()
        {
            foreach (IDTSInput100 Input in Meta.InputCollection)
            {
                Input.ExternalMetadataColumnCollection.Clear();
                Input.ExternalMetadataColumnCollection.AddRange(Input.GetVirtualInput().VirtualInputColumnCollection
                    .Select(Column => new IDTSExternalMetadataColumn100 { ID = Meta.Pipe.NewID(), Name = Column.Name }));
            }
        }
        /// <summary>
        /// Empty, as nothing was opened; the real components release the connections they acquired.
        /// </summary>
        public void ReleaseConnections()
        {
        }
        public IDTSOutputColumn100 InsertOutputColumnAt(int OutputID, int OutputColumnIndex, string Name, string Description)
        {
            IDTSOutputColumn100 Column = new IDTSOutputColumn100 { ID = Meta.Pipe.NewID(), LineageID = Meta.Pipe.NewID(), Name = Name };
            Meta.OutputCollection.Find(Output => Output.ID == OutputID).OutputColumnCollection.Insert(OutputColumnIndex, Column);
            return Column;
        }
        /// <summary>
        /// Length, Precision, Scale and CodePage are ignored here; the real component stores them
        /// along with the data type.
        /// </summary>
        public void SetOutputColumnDataTypeProperties(int OutputID, int OutputColumnID, DataType DataType, int Length, int Precision, int Scale, int CodePage)
        {
            OutputColumn(OutputID, OutputColumnID).DataType = DataType;
        }
        public void SetOutputColumnProperty(int OutputID, int OutputColumnID, string PropertyName, object PropertyValue)
        {
            OutputColumn(OutputID, OutputColumnID).Properties[PropertyName] = PropertyValue;
        }
        public IDTSInputColumn100 SetUsageType(int InputID, IDTSVirtualInput100 VirtualInput, int LineageID, DTSUsageType UsageType)
        {
            IDTSVirtualInputColumn100 Virtual = VirtualInput.VirtualInputColumnCollection.Find(Column => Column.LineageID == LineageID);
            IDTSInputColumn100 Column = new IDTSInputColumn100 { ID = Meta.Pipe.NewID(), Name = Virtual.Name, LineageID = LineageID };
            Input(InputID).InputColumnCollection.Add(Column);
            return Column;
        }
        public void MapInputColumn(int InputID, int InputColumnID, int ExternalMetadataColumnID)
        {
            Input(InputID).InputColumnCollection.Find(Column => Column.ID == InputColumnID).ExternalMetadataColumnID = ExternalMetadataColumnID;
        }
        // Each input column must be mapped to an external metadata column
        public void Validate()
        {
            // Returns nothing and throws at the first unmapped column, whereas the real Validate
            // returns a DTSValidationStatus.
            foreach (IDTSInput100 Item in Meta.InputCollection)
            {
                foreach (IDTSInputColumn100 Column in Item.InputColumnCollection.Where(Column => !Item.ExternalMetadataColumnCollection.Exists(External => External.ID == Column.ExternalMetadataColumnID)))
                {
                    Fail(string.Format("The input column '{0}' of '{1}' is not mapped to an external column.", Column.Name, Meta.Name));
                }
            }
        }

        IDTSInput100 Input(int InputID)
        {
            return Meta.InputCollection.Find(Item => Item.ID == InputID);
        }
        IDTSOutputColumn100 OutputColumn(int OutputID, int OutputColumnID)
        {
            return Meta.OutputCollection.Find(Output => Output.ID == OutputID).OutputColumnCollection.Find(Column => Column.ID == OutputColumnID);
        }
        // A failure is told to the pipe's events handler, then thrown as the component's own error
        void Fail(string Description)
        {
            Meta.Pipe.Events.FireError(0, Meta.Name, Description, string.Empty, 0);
            throw new Exception(string.Format("The component '{0}' reported an error.", Meta.Name));
        }
    }
}
