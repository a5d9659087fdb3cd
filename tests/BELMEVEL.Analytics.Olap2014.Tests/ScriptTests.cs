/*
 * Checks the SQL that GlobalHelper.GetScript builds for each ScriptType. Each script must parse as
 * T-SQL and name its expected table. The table name contains an apostrophe, which brackets must
 * carry through unchanged. A second test checks that UpdateValidTo joins on every key column.
 */
using System.Collections.Generic;
using System.IO;
using BELMEVEL.Analytics.Utilities;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Xunit;

namespace BELMEVEL.Analytics.Olap2014.Tests
{
    public class ScriptTests
    {
        [Theory]
        [InlineData(ScriptType.CompanyVersion, "[sysaf_Companies]")]
        [InlineData(ScriptType.FilterRecord, "[sysaf_SourceFilters]")]
        [InlineData(ScriptType.FilterCheck, "[sysaf_SourceFilters]")]
        [InlineData(ScriptType.FilterValue, "[sysaf_SourceFilters]")]
        [InlineData(ScriptType.InsertRecords, "[CRONUS$Sales'Line]")]
        [InlineData(ScriptType.MaxTimestamp, "[Temp_Sales'Line]")]
        [InlineData(ScriptType.UpdateValidTo, "[Stage_Sales'Line]")]
        [InlineData(ScriptType.ExecSQL, "[Temp_Sales'Line]")]
        [InlineData(ScriptType.FilterUpdate, "[sysaf_SourceFilters]")]
        [InlineData(ScriptType.TempCleanup, "[Temp_Sales'Line]")]
        [InlineData(ScriptType.GetHistoryType, "[sysaf_SourceTables]")]
        [InlineData(ScriptType.GetHistoryPeriod, "[sysaf_SourceTables]")]
        [InlineData(ScriptType.HistoryCleanup, "[Stage_Sales'Line]")]
        public void EveryScriptParsesAndNamesItsTable(ScriptType Script, string Table)
        {
            // The company name becomes the prefix of the source table, as in [CRONUS$Sales'Line].
            string Sql = GlobalHelper.GetScript(Script, "Sales'Line", 1, 2, "[No_], [Amount]", "[No_]", "CRONUS");

            // The ? placeholders are parameter markers. They are replaced with NULL so the parser
            // sees plain T-SQL; true turns quoted identifiers on.
            new TSql120Parser(true).Parse(new StringReader(Sql.Replace("?", "NULL")), out IList<ParseError> Errors);
            Assert.Empty(Errors);
            Assert.Contains(Table, Sql);
        }

        [Fact]
        public void UpdateValidToJoinsOnEachKeyColumn()
        {
            // Each column of the ", "-separated key list must give one t.X = s.X join condition.
            string Sql = GlobalHelper.GetScript(ScriptType.UpdateValidTo, "Sales_Line", 0, 2, "", "[Document No_], [Line No_]", "");

            Assert.Contains("t.[Document No_] = s.[Document No_]", Sql);
            Assert.Contains("t.[Line No_] = s.[Line No_]", Sql);
        }
    }
}
