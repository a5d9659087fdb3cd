// Stand-in for the SSIS Execute SQL task (Microsoft.SqlServer.Dts.Tasks.ExecuteSQLTask): only the members that
// DataOlap2014 uses. The task is not run; the package store saves its settings.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SqlServer.Dts.Tasks.ExecuteSQLTask
{
    /// <summary>
    /// The SSIS enum also has FileConnection and Variable; this stub defines only DirectInput.
    /// </summary>
    public enum SqlStatementSourceType
    {
        DirectInput
    }
    /// <summary>
    /// SSIS also has ResultSetType_Rowset and ResultSetType_XML, which this stub lacks.
    /// </summary>
    public enum ResultSetType
    {
        ResultSetType_None,
        ResultSetType_SingleRow
    }
    /// <summary>
    /// SSIS also has Output and ReturnValue directions.
    /// </summary>
    public enum ParameterDirections
    {
        Input
    }

    /// <summary>
    /// In SSIS this is an interface; here it is a class with plain properties.
    /// </summary>
    public class IDTSExecuteSQL
    {
        public string Connection { get; set; }
        public string SqlStatementSource { get; set; }
        public SqlStatementSourceType SqlStatementSourceType { get; set; }
        public bool BypassPrepare { get; set; }
        public ResultSetType ResultSetType { get; set; }
        public Bindings<IDTSResultBinding> ResultSetBindings { get; } = new Bindings<IDTSResultBinding>();
        public Bindings<IDTSParameterBinding> ParameterBindings { get; } = new Bindings<IDTSParameterBinding>();

        internal XElement ToXml()
        {
            return new XElement("SqlTask",
                new XAttribute("Connection", Connection), new XAttribute("SqlStatementSourceType", SqlStatementSourceType),
                new XAttribute("BypassPrepare", BypassPrepare), new XAttribute("ResultSetType", ResultSetType),
                new XElement("SqlStatementSource", SqlStatementSource),
                ResultSetBindings.Select(Item => new XElement("ResultBinding", new XAttribute("ResultName", Item.ResultName), new XAttribute("Variable", Item.DtsVariableName))),
                ParameterBindings.Select(Item => new XElement("ParameterBinding", new XAttribute("Variable", Item.DtsVariableName),
                    new XAttribute("Direction", Item.ParameterDirection), new XAttribute("Name", Item.ParameterName), new XAttribute("DataType", Item.DataType))));
        }
    }

    public class Bindings<T> : List<T> where T : new()
    {
        public T Add()
        {
            T Item = new T();
            Add(Item);
            return Item;
        }
        public T GetBinding(int Index)
        {
            return this[Index];
        }
    }
    public class IDTSResultBinding
    {
        public object ResultName { get; set; }
        public string DtsVariableName { get; set; }
    }
    public class IDTSParameterBinding
    {
        public string DtsVariableName { get; set; }
        public ParameterDirections ParameterDirection { get; set; }
        public object ParameterName { get; set; }
        public int DataType { get; set; }
    }
}
