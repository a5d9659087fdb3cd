/*
 * Returns the T-SQL text of one step of an incremental table extract, chosen by ScriptType, and
 * does not run it. Shared fragments are built first: the escaped table-name literal, the
 * sysaf_SourceFilters WHERE clause and the Temp_ and Stage_ table names. Several steps share the
 * Filter_Value kept for each site, company and table: FilterRecord and FilterCheck give a new row
 * '0', FilterValue reads it, and FilterUpdate overwrites it with what MaxTimestamp returns.
 */
using System;
using System.Linq;

namespace BELMEVEL.Analytics.Utilities
{
    public enum ScriptType
    {
        CompanyVersion,
        FilterRecord,
        FilterCheck,
        FilterValue,
        InsertRecords,
        MaxTimestamp,
        UpdateValidTo,
        ExecSQL,
        FilterUpdate,
        TempCleanup,
        GetHistoryType,
        GetHistoryPeriod,
        HistoryCleanup
    }

    public static class GlobalHelper
    {
        /// <summary>
        /// Returns the T-SQL (SQL Server 2014) of one step of a table's extract package. ? is the OLE DB parameter marker.
        /// </summary>
        public static string GetScript(ScriptType Script, string TableName, int SiteId, int CompanyId, string Columns, string KeyColumns, string CompanyCode)
        {
            // Quotes are doubled, so Cust'X becomes 'Cust''X'; a null TableName gives ''.
            string TableLiteral = "'" + (TableName ?? string.Empty).Replace("'", "''") + "'";
            string FilterWhere = string.Format("WHERE [Site_Id] = {0} AND [Company_Id] = {1} AND [Table_Name] = {2}", SiteId, CompanyId, TableLiteral);
            string TempTable = string.Format("[dbo].[Temp_{0}]", TableName);
            string StageTable = string.Format("[dbo].[Stage_{0}]", TableName);
            switch (Script)
            {
                case ScriptType.CompanyVersion:
                    // RAISERROR with severity 16 reports an error to the caller when the site and
                    // the company do not share a Database_Version.
                    return string.Format("IF NOT EXISTS (SELECT 1 FROM [dbo].[sysaf_Sites] s INNER JOIN [dbo].[sysaf_Companies] c ON c.[Database_Version] = s.[Database_Version] WHERE s.[Site_Id] = {0} AND c.[Company_Id] = {1})\n"
                        + "    RAISERROR('Site database version does not match the BELMEVEL database version', 16, 1)", SiteId, CompanyId);
                case ScriptType.FilterRecord:
                    // IF NOT EXISTS keeps repeated runs from adding a second row for the same
                    // site, company and table.
                    return string.Format("IF NOT EXISTS (SELECT 1 FROM [dbo].[sysaf_SourceFilters] {0})\n"
                        + "    INSERT INTO [dbo].[sysaf_SourceFilters] ([Site_Id], [Company_Id], [Table_Name], [Filter_Value]) VALUES ({1}, {2}, {3}, NULL)", FilterWhere, SiteId, CompanyId, TableLiteral);
                case ScriptType.FilterCheck:
                    // Only a NULL value is changed, so a stored timestamp survives and a new row
                    // reads '0'.
                    return string.Format("UPDATE [dbo].[sysaf_SourceFilters] SET [Filter_Value] = '0' {0} AND [Filter_Value] IS NULL", FilterWhere);
                case ScriptType.FilterValue:
                    return string.Format("SELECT [Filter_Value] FROM [dbo].[sysaf_SourceFilters] {0}", FilterWhere);
                case ScriptType.InsertRecords:
                    // The source table is [CompanyCode$TableName], for example
                    // [dbo].[Cronus$Sales_Line]; Columns is inserted verbatim, and a bound of '0'
                    // selects every row whose timestamp is above 0.
                    return string.Format("SELECT {0}, CAST([timestamp] AS bigint) AS [TimeStamp] FROM [dbo].[{1}${2}] WHERE CAST([timestamp] AS bigint) > CAST(? AS bigint)", Columns, CompanyCode, TableName);
                case ScriptType.MaxTimestamp:
                    // varchar(20) fits any bigint (19 digits and a sign); when the company has no
                    // rows, ISNULL gives ''.
                    return string.Format("SELECT ISNULL(CAST(MAX([TimeStamp]) AS varchar(20)), '') AS [MaxTimeStamp] FROM {0} WHERE [Company_Id] = {1}", TempTable, CompanyId);
                case ScriptType.UpdateValidTo:
                    // Built only in this case: the KeyColumns "[Document No_], [Line No_]" give "
                    // AND t.[Document No_] = s.[Document No_] AND t.[Line No_] = s.[Line No_]",
                    // with each key trimmed.
                    string KeyJoin = string.Concat(KeyColumns.Split(',').Select(Key => string.Format(" AND t.{0} = s.{0}", Key.Trim())));
                    // Closes each open stage row whose key appears again in the temp table.
                    return string.Format("UPDATE s SET s.[DateValidTo] = GETDATE() FROM {0} s INNER JOIN {1} t ON t.[Company_Id] = s.[Company_Id]{2} WHERE s.[Company_Id] = {3} AND s.[DateValidTo] IS NULL", StageTable, TempTable, KeyJoin, CompanyId);
                case ScriptType.ExecSQL:
                    return string.Format("SELECT {0}, [TimeStamp], [Company_Id], GETDATE() AS [DateValidFrom] FROM {1} WHERE [Company_Id] = {2}", Columns, TempTable, CompanyId);
                case ScriptType.FilterUpdate:
                    // An empty @MaxTimeStamp, which MaxTimestamp returns when no rows were loaded,
                    // leaves Filter_Value unchanged.
                    return string.Format("DECLARE @MaxTimeStamp varchar(20) = ?;\n"
                        + "IF @MaxTimeStamp <> '' UPDATE [dbo].[sysaf_SourceFilters] SET [Filter_Value] = @MaxTimeStamp {0}", FilterWhere);
                case ScriptType.TempCleanup:
                    return string.Format("DELETE FROM {0} WHERE [Company_Id] = {1}", TempTable, CompanyId);
                case ScriptType.GetHistoryType:
                    return string.Format("SELECT [History_Type] FROM [dbo].[sysaf_SourceTables] WHERE [Table_Name] = {0}", TableLiteral);
                case ScriptType.GetHistoryPeriod:
                    return string.Format("SELECT [History_Period] FROM [dbo].[sysaf_SourceTables] WHERE [Table_Name] = {0}", TableLiteral);
                // Any other History_Type leaves @OlderThan NULL, so the comparison is never true
                // and nothing is deleted; type 2 with a period of 3 deletes closed rows whose
                // DateValidTo is more than three months old.
                case ScriptType.HistoryCleanup:
                    // History_Type: 0 keeps all history, 1 days, 2 months, 3 years
                    return string.Format("DECLARE @HistoryType tinyint = ?, @HistoryPeriod int = ?;\n"
                        + "DECLARE @OlderThan datetime = CASE @HistoryType WHEN 1 THEN DATEADD(day, -@HistoryPeriod, GETDATE()) WHEN 2 THEN DATEADD(month, -@HistoryPeriod, GETDATE()) WHEN 3 THEN DATEADD(year, -@HistoryPeriod, GETDATE()) END;\n"
                        + "DELETE FROM {0} WHERE [DateValidTo] IS NOT NULL AND [DateValidTo] < @OlderThan", StageTable);
                default:
                    throw new ArgumentOutOfRangeException("Script", Script, "Unknown script type");
            }
        }
    }
}
