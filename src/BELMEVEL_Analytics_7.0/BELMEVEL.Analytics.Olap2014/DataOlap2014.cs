/*
 * Wraps Analysis Services management calls and builds SSIS packages that copy one table's rows
 * incrementally, first into a temp table and then into a stage table. Each Analysis Services
 * method opens its own Server connection, does one read or change, and disconnects in its finally
 * block. CreatePackage is the entry point for packages. It creates the folder path on the SSIS
 * server, calls CreateTablePackage to fill the newPkg field through the private Add/Insert
 * helpers, and saves that package under the folder. Those helpers all write into newPkg, so they
 * only work after CreateTablePackage has assigned it. Every method logs its start, end and
 * exceptions when logging is enabled, then rethrows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Dts = Microsoft.SqlServer.Dts.Runtime;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Microsoft.SqlServer.Dts.Tasks.ExecuteSQLTask;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;
using BELMEVEL.Analytics.Olap2014;
using Microsoft.AnalysisServices;
using BELMEVEL.Analytics.Logging;
using BELMEVEL.Analytics.Utilities;
using System.Data;

namespace BELMEVEL.Analytics.Olap2014
{
    /// <summary>
    /// Holds no state between Analysis Services calls, but package building shares the app and
    /// newPkg fields across several private methods, so one instance should build one package at a
    /// time.
    /// </summary>
    public class DataOlap2014
    {
        /// <summary>
        /// The SSIS runtime application object. CreatePackage creates it anew on each call, and
        /// CreateSSISFolders uses it, so folder creation only works after CreatePackage has set it.
        /// </summary>
        Microsoft.SqlServer.Dts.Runtime.Application app;
        /// <summary>
        /// The package under construction. CreateTablePackage replaces it on every call, and every
        /// step, connection and constraint helper adds into whatever package it currently holds.
        /// </summary>
        Microsoft.SqlServer.Dts.Runtime.Package newPkg;
        /// <summary>
        /// Passed as the class label to every LogClass call, so log entries from all methods are
        /// grouped under this one name.
        /// </summary>
        string ClassName = "BELMEVEL.Analytics.Olap2014.DataOlap2014";
        public DataOlap2014()
        {
        }
        /// <summary>
        /// Sets logging through static LogClass members, so the values apply process-wide: a later
        /// instance built with other arguments changes logging for every existing instance too.
        /// </summary>
        public DataOlap2014(bool EnableLogging, string LogFile)
        {
            LogClass.ServerLogRequired = EnableLogging;
            LogClass.LogFileName = LogFile;
        }
        #region " Analysis Services Properties"
        /// <summary>
        /// Returns three comma-joined fields: version, product level and edition. For example, an
        /// edition of Enterprise64 with level SP1 gives "&lt;version&gt;,SP1,Enterprise (64-bit)".
        /// </summary>
        public string ServerVersion(string ServerName)
        {
            // Holds a value even when logging is off. When logging is on, WriteMethodStart
            // replaces it, and the end and exception entries use that returned time.
            DateTime StartTime = DateTime.Now;
            string Method = "ServerVersion";
            Server s = null;
            string version;
            if (LogClass.ServerLogRequired)
                StartTime = LogClass.WriteMethodStart(ClassName, Method, ServerName);

            try
            {
                s = new Server();

                s.Connect(ServerName);

                version = s.Version.Trim();

                string productlevel = s.ProductLevel.Trim();

                string edition = s.Edition.ToString().Trim();
                // Only editions ending in 64 are rewritten. Replace then changes every "64" in the
                // string, not just the trailing one.
                if (edition.EndsWith("64"))
                {
                    edition = edition.Replace("64", " (64-bit)");
                }

                // The return value is built before the finally block runs, so the disconnect
                // happens after all server properties have been read.
                return version + "," + productlevel + "," + edition;

            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodException(ClassName, Method, ex.Message, StartTime);
                // Rethrows after logging. The finally block still logs the method end and
                // disconnects, so a failed call leaves no open connection.
                throw ex;
            }
            finally
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodEnd(ClassName, Method, StartTime);
                if (s != null)
                {
                    s.Disconnect();
                }
            }
        }
        /// <summary>
        /// Reads the server-level CollationName property from a fresh connection and returns its
        /// Value string as given.
        /// </summary>
        public string ServerCollation(string ServerName)
        {
            DateTime StartTime = DateTime.Now;
            string Method = "ServerCollation";
            Server s = null;

            if (LogClass.ServerLogRequired)
                StartTime = LogClass.WriteMethodStart(ClassName, Method, ServerName);

            try
            {
                s = new Server();

                s.Connect(ServerName);

                return s.ServerProperties["CollationName"].Value;
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodException(ClassName, Method, ex.Message, StartTime);
                throw ex;
            }
            finally
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodEnd(ClassName, Method, StartTime);
                if (s != null)
                {
                    s.Disconnect();
                }
            }
        }
        /// <summary>
        /// Returns the name of the server's ServerMode enum value as text rather than its numeric
        /// value.
        /// </summary>
        public string ServerMode(string ServerName)
        {
            DateTime StartTime = DateTime.Now;
            string Method = "ServerMode";
            Server s = null;

            if (LogClass.ServerLogRequired)
                StartTime = LogClass.WriteMethodStart(ClassName, Method, ServerName);

            try
            {
                s = new Server();

                s.Connect(ServerName);

                return s.ServerMode.ToString();
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodException(ClassName, Method, ex.Message, StartTime);
                throw ex;
            }
            finally
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodEnd(ClassName, Method, StartTime);
                if (s != null)
                {
                    s.Disconnect();
                }
            }
        }
        #endregion
        #region "Database Properties"
        /// <summary>
        /// Lists databases on an Analysis Server. The result always has an OlapDatabases table;
        /// with AllObjects it also has OlapDimensions and OlapCubes tables, whose rows repeat
        /// DatabaseName so they can be joined back. A server with no databases yields the tables
        /// with no rows.
        /// </summary>
        public DataSet GetDatabases(string ServerName, bool AllObjects)
        {
            DateTime StartTime = DateTime.Now;
            string Method = "GetDatabases";
            Server s = null;
            if (LogClass.ServerLogRequired)
                StartTime = LogClass.WriteMethodStart(ClassName, Method, ServerName, AllObjects);

            try
            {
                DataSet ds = new DataSet();
                // Every column here is added without a type, so each defaults to string in the
                // DataTable.
                DataTable dt = ds.Tables.Add("OlapDatabases");
                dt.Columns.Add("DatabaseName");
                DataTable dtDimension = null;
                DataTable dtCube = null;
                // The child tables are created only when requested. Code reading the result must
                // check for them, because without AllObjects the DataSet holds just one table.
                if (AllObjects)
                {
                    dtDimension = ds.Tables.Add("OlapDimensions");
                    dtDimension.Columns.Add("DatabaseName");
                    dtDimension.Columns.Add("DimensionName");
                    dtCube = ds.Tables.Add("OlapCubes");
                    dtCube.Columns.Add("DatabaseName");
                    dtCube.Columns.Add("CubeName");
                }

                s = new Server();

                s.Connect(ServerName);

                // Rows follow the order of the server's Databases collection. Dimension and cube
                // rows are appended per database in the same pass, so they come out grouped by
                // database.
                foreach (Database db in s.Databases)
                {
                    string DBName = db.Name;
                    DataRow dr = dt.NewRow();
                    dr["DatabaseName"] = DBName;
                    dt.Rows.Add(dr);
                    if (AllObjects)
                    {
                        foreach (Dimension dx in db.Dimensions)
                        {
                            DataRow drx = dtDimension.NewRow();
                            drx["DatabaseName"] = DBName;
                            drx["DimensionName"] = dx.Name;
                            dtDimension.Rows.Add(drx);
                        }
                        foreach (Cube cx in db.Cubes)
                        {
                            DataRow drx = dtCube.NewRow();
                            drx["DatabaseName"] = DBName;
                            drx["CubeName"] = cx.Name;
                            dtCube.Rows.Add(drx);
                        }
                    }
                }
                return ds;
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodException(ClassName, Method, ex.Message, StartTime);
                throw ex;
            }
            finally
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodEnd(ClassName, Method, StartTime);
                if (s != null)
                {
                    s.Disconnect();
                }
            }
        }
        /// <summary>
        /// Executes an XMLA script and returns only the error descriptions, one per line. An empty
        /// string means the script ran without XMLA errors, or that the script was null or empty;
        /// the connection is still opened in that case.
        /// </summary>
        public string RunOlapScript(string ServerName, string DatabaseScript)
        {
            DateTime StartTime = DateTime.Now;
            string Method = "RunOlapScript";
            Server s = null;
            string result = string.Empty;
            if (LogClass.ServerLogRequired)
                StartTime = LogClass.WriteMethodStart(ClassName, Method, ServerName);

            try
            {
                StringBuilder sb = new StringBuilder();
                s = new Server();

                s.Connect(ServerName);

                // A null or empty script skips execution entirely, so the method then only tests
                // that the server can be connected to.
                if (!string.IsNullOrEmpty(DatabaseScript))
                {
                    XmlaResultCollection res = s.Execute(DatabaseScript);
                    foreach (XmlaResult xmlr in res)
                    {
                        foreach (XmlaMessage xmlm in xmlr.Messages)
                        {
                            // Warnings and other message kinds are skipped; only XmlaError
                            // descriptions reach the result.
                            if (xmlm is XmlaError)
                            {
                                sb.AppendLine(xmlm.Description);
                            }
                        }
                    }
                }
                // When no error text was collected, result keeps its string.Empty start value,
                // which callers can test for success.
                if (!string.IsNullOrEmpty(sb.ToString()))
                {
                    result = sb.ToString();
                }
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodException(ClassName, Method, ex.Message, StartTime);
                throw ex;
            }
            finally
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodEnd(ClassName, Method, StartTime);
                if (s != null)
                {
                    s.Disconnect();
                }
            }
            return result;
        }
        /// <summary>
        /// Builds and saves one SSIS package per source table under a site/company folder, then
        /// returns its path on the SSIS server. If the package already exists and ReCreatePackage
        /// is false, nothing is built or saved, but the existing path is still returned.
        /// </summary>
        public string CreatePackage(string MasterDbConn, string BELMEVELDbConn, string SiteDbConn, string SourceTable, int SiteId, string siteDescription, int MasterCompanyId, int CompanyId, string CompanyCode, string CompanyDescription, string sqlServer, string ssisServer, bool ReCreatePackage, bool RunAsTransaction, string keyString, string Columns)
        {
            DateTime StartTime = DateTime.Now;
            string Method = "CreatePackage";
            if (LogClass.ServerLogRequired)
                StartTime = LogClass.WriteMethodStart(ClassName, Method, SourceTable, SiteId, siteDescription, MasterCompanyId, CompanyId, CompanyCode, CompanyDescription, sqlServer, ssisServer, ReCreatePackage, RunAsTransaction);

            try
            {
                // A new runtime Application is needed first, because CreateSSISFolders and the
                // storage calls below all go through this field.
                app = new Microsoft.SqlServer.Dts.Runtime.Application();

                // Create the SSIS folders based on company and site.
                string SSISFolder = CreateSSISFolders(CompanyCode, CompanyDescription, siteDescription, ssisServer);

                // For a company folder path ending in \North\Company 01 - Sales and a SourceTable
                // of Orders, the package path becomes that folder followed by \Orders.
                string PackageName = SSISFolder + "\\" + SourceTable;

                // The two trailing nulls are the server user name and password arguments, so no
                // SQL login is passed to the SSIS storage calls.
                if (app.ExistsOnSqlServer(PackageName, ssisServer, null, null))
                {
                    // The new package is built before the old one is removed. If
                    // CreateTablePackage throws, RemoveFromSqlServer is never reached and the
                    // existing package stays in place.
                    if (ReCreatePackage)
                    {
                        CreateTablePackage(MasterDbConn, BELMEVELDbConn, SiteDbConn, SiteId, MasterCompanyId, CompanyId, CompanyCode, SourceTable, RunAsTransaction, keyString, Columns);
                        // The stored package is removed before saving under the same path, so that
                        // the save that follows does not meet an existing entry.
                        app.RemoveFromSqlServer(PackageName, ssisServer, null, null);
                        // Save package to SQL Server
                        app.SaveToSqlServerAs(newPkg, null, PackageName, ssisServer, null, null);
                    }
                }
                else
                {
                    // CreateTablePackage leaves its result in newPkg, which the save on the next
                    // line reads; the two calls must stay in this order.
                    CreateTablePackage(MasterDbConn, BELMEVELDbConn, SiteDbConn, SiteId, MasterCompanyId, CompanyId, CompanyCode, SourceTable, RunAsTransaction, keyString, Columns);
                    app.SaveToSqlServerAs(newPkg, null, PackageName, ssisServer, null, null);
                }
                // Returned on every path that does not throw, including the case where an existing
                // package was left unchanged.
                return PackageName;
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodException(ClassName, Method, ex.Message, StartTime);
                throw ex;
            }
            finally
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodEnd(ClassName, Method, StartTime);
            }
        }
        #endregion
        #region "Database Methods"
        /// <summary>
        /// Maps a database name to its ID, which can differ from the name. Returns string.Empty
        /// when no database matches, so callers must test for empty rather than catch an exception.
        /// </summary>
        public string GetDatabaseId(string ServerName, string DatabaseName)
        {
            DateTime StartTime = DateTime.Now;
            string Method = "GetDatabaseId";
            Server s = null;
            if (LogClass.ServerLogRequired)
                StartTime = LogClass.WriteMethodStart(ClassName, Method, ServerName, DatabaseName);

            try
            {
                string DatabaseID = string.Empty;
                s = new Server();
                s.Connect(ServerName);
                foreach (Database db in s.Databases)
                {
                    // string.Compare with no options is case-sensitive, so "Sales" does not match
                    // "sales"; the first match ends the scan.
                    if (string.Compare(db.Name, DatabaseName) == 0)
                    {
                        DatabaseID = db.ID;
                        break;
                    }
                }
                return DatabaseID;
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodException(ClassName, Method, ex.Message, StartTime);
                throw ex;
            }
            finally
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodEnd(ClassName, Method, StartTime);
                if (s != null)
                {
                    s.Disconnect();
                }
            }
        }
        /// <summary>
        /// Copies a database definition under a new unique name on the same server. It always
        /// returns string.Empty on success, and every failure surfaces as an exception.
        /// </summary>
        public string CloneDatabase(string ServerName, string DatabaseName, string NewDatabaseName)
        {
            DateTime StartTime = DateTime.Now;
            string Method = "CloneDatabase";
            Server s = null;
            string result = string.Empty;
            if (LogClass.ServerLogRequired)
                StartTime = LogClass.WriteMethodStart(ClassName, Method, ServerName, DatabaseName, NewDatabaseName);

            try
            {
                s = new Server();
                s.Connect(ServerName);
                // Fails fast with a message naming both database and server, before any name is
                // generated or any object is cloned.
                if (!s.Databases.ContainsName(DatabaseName))
                {
                    throw new Exception(string.Format("Database '{0}' not found on Analysis Server '{1}'.", DatabaseName, ServerName));
                }
                string NewName = string.Empty;
                // Without a requested name, a timestamped backup name is used: Sales becomes
                // Sales_Backup_ followed by the date as yyyyMMdd, an underscore and the time as
                // HHmmss.
                if (string.IsNullOrEmpty(NewDatabaseName))
                {
                    NewName = string.Format("{0}_Backup_{1:yyyyMMdd}_{1:HHmmss}", DatabaseName, DateTime.Now);
                }
                else
                {
                    NewName = NewDatabaseName;
                }
                // A three-digit suffix is always added, even to a caller-supplied name. For
                // FirstName Sales_Copy the loop tries Sales_Copy_001, then Sales_Copy_002, and so
                // on, stopping at the first name not on the server.
                int fileExt = 0;
                string FirstName = NewName;
                while (true)
                {
                    fileExt++;
                    // Caps the search at suffix 099. If Sales_Copy_001 through Sales_Copy_099 all
                    // exist, the 100th pass throws instead of looping forever.
                    if (fileExt > 99)
                    {
                        throw new Exception(string.Format("Cannot clone the database '{0}', there are already too many copies of it", DatabaseName));
                    }
                    // A name already ending in an underscore gets no second one, so Sales_ becomes
                    // Sales_001 rather than Sales__001.
                    if (FirstName.EndsWith("_"))
                    {
                        NewName = string.Format("{0}{1:D3}", FirstName, fileExt);
                    }
                    else
                    {
                        NewName = string.Format("{0}_{1:D3}", FirstName, fileExt);
                    }
                    if (s.Databases.ContainsName(NewName) == false)
                    {
                        break;
                    }
                }
                // The lookup is by name, the same key that ContainsName checked above.
                Database masterDB = s.Databases[DatabaseName];
                // Clone produces a detached in-memory copy of the definition, which is renamed and
                // added before anything is sent to the server.
                Database newDbase = masterDB.Clone();
                // Both Name and ID are set to the new name, so the copy does not keep the source
                // database's ID.
                newDbase.Name = newDbase.ID = NewName;
                // The copy must be in the server's Databases collection before Update, so that
                // Update has a parent to create it under.
                s.Databases.Add(newDbase);
                // ExpandFull sends the database together with its child objects in one update, so
                // the copy is created with its full definition.
                newDbase.Update(Microsoft.AnalysisServices.UpdateOptions.ExpandFull);
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodException(ClassName, Method, ex.Message, StartTime);
                throw ex;
            }
            finally
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodEnd(ClassName, Method, StartTime);
                if (s != null)
                {
                    s.Disconnect();
                }
            }
            return result;
        }
        /// <summary>
        /// Deletes a database by name and returns string.Empty. A missing database throws a message
        /// naming both the database and the server.
        /// </summary>
        public string DropDatabase(string ServerName, string DatabaseName)
        {
            DateTime StartTime = DateTime.Now;
            string Method = "DropDatabase";
            Server s = null;
            string result = string.Empty;
            if (LogClass.ServerLogRequired)
                StartTime = LogClass.WriteMethodStart(ClassName, Method, ServerName, DatabaseName);

            try
            {
                s = new Server();
                s.Connect(ServerName);
                // The existence check turns a missing name into a clear message instead of a
                // failure from the collection indexer.
                if (!s.Databases.ContainsName(DatabaseName))
                {
                    throw new Exception(string.Format("Database '{0}' not found on Analysis Server '{1}'.", DatabaseName, ServerName));
                }
                Database masterDB = s.Databases[DatabaseName];
                // Drop is sent to the server immediately; it is not staged for a later Update.
                masterDB.Drop();
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodException(ClassName, Method, ex.Message, StartTime);
                throw ex;
            }
            finally
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodEnd(ClassName, Method, StartTime);
                if (s != null)
                {
                    s.Disconnect();
                }
            }
            return result;
        }
        #endregion
        #region "Create SSIS Package"
        /// <summary>
        /// Builds newPkg for one table as a chain of 13 steps: version and filter checks, reading
        /// the last extracted value, loading the temp table, reading the max timestamp, updating
        /// DateValidTo, loading the stage table, storing the new filter value, clearing the temp
        /// table, and reading and applying history retention. Each step has a matching error task
        /// that raises a message when that step fails.
        /// </summary>
        void CreateTablePackage(string MasterDbConn, string BELMEVELDbConn, string SiteDbConn, int SiteId, int MasterCompanyId, int CompanyId, string CompanyCode, string SourceTable, bool RunAsTransaction, string KeyColumns, string Columns)
        {
            DateTime StartTime = DateTime.Now;
            string Method = "CreateTablePackage";
            if (LogClass.ServerLogRequired)
                StartTime = LogClass.WriteMethodStart(ClassName, Method, SiteId, MasterCompanyId, CompanyCode, CompanyId, SourceTable);

            try
            {
                // Clears any data-flow message left over from an earlier build, so the insert
                // helpers' catch blocks only report events raised during this package.
                OLAPHelper.DataFlowException = string.Empty;
                
                // Calculated variables
                string BELMEVELTable = SourceTable;
                // For source table Orders, StageTable is Stage_Orders.
                string StageTable = "Stage_" + SourceTable;
                // For Orders this gives Temp_Orders. Replace changes every occurrence, so a source
                // name that already contains Stage_ has that part changed as well.
                string TempTable = StageTable.Replace("Stage_", "Temp_");
                // Each SQL text comes from GlobalHelper.GetScript, keyed by ScriptType. Only the
                // arguments passed here vary per table, with zeros and empty strings where a
                // script type is given no value.
                string CheckVersionStep = GlobalHelper.GetScript(ScriptType.CompanyVersion, "", SiteId, MasterCompanyId, "", "", "");
                string CheckFilterStep = GlobalHelper.GetScript(ScriptType.FilterRecord, SourceTable, SiteId, CompanyId, "", "", "");
                string CheckNullFilterStep = GlobalHelper.GetScript(ScriptType.FilterCheck, SourceTable, SiteId, CompanyId, "", "", "");
                string CheckFilterValue = GlobalHelper.GetScript(ScriptType.FilterValue, SourceTable, SiteId, CompanyId, "", "", "");
                string InsertTempRecordStep = GlobalHelper.GetScript(ScriptType.InsertRecords, SourceTable, 0, 0, Columns, "", CompanyCode);
                string MaxTimeStampValueStep = GlobalHelper.GetScript(ScriptType.MaxTimestamp, SourceTable, 0, CompanyId, "", "", "");
                string UpdateDateValidToStep = GlobalHelper.GetScript(ScriptType.UpdateValidTo, SourceTable, 0, CompanyId, "", KeyColumns, "");
                string InsertStageRecordStep = GlobalHelper.GetScript(ScriptType.ExecSQL, SourceTable, 0, CompanyId, Columns, "", "");
                string UpdateSourceFiltersStep = GlobalHelper.GetScript(ScriptType.FilterUpdate, SourceTable, SiteId, CompanyId, "", "", "");
                string DeleteTempRecordStep = GlobalHelper.GetScript(ScriptType.TempCleanup, SourceTable, 0, CompanyId, "", "", "");
                string RetentionTypeScript = GlobalHelper.GetScript(ScriptType.GetHistoryType, SourceTable, 0, 0, "", "", "");
                string RetentionPeriodScript = GlobalHelper.GetScript(ScriptType.GetHistoryPeriod, SourceTable, 0, 0, "", "", "");
                string RunHistoryCleanupScript = GlobalHelper.GetScript(ScriptType.HistoryCleanup, SourceTable, 0, 0, "", "", "");

                // Configure the package
                newPkg = new Dts.Package();
                // The package is named after the source table, matching the last segment of the
                // path CreatePackage saves it under.
                newPkg.Name = BELMEVELTable;
                // DelayValidation defers validation until the package runs, so loading the package
                // does not check its tasks against the databases.
                newPkg.DelayValidation = true;
                newPkg.LoggingMode = Dts.DTSLoggingMode.Disabled;
                // Without RunAsTransaction, the package keeps the runtime's default
                // TransactionOption. With it, the steps run under a transaction that the package
                // requires.
                if (RunAsTransaction)
                {
                    newPkg.TransactionOption = Dts.DTSTransactionOption.Required;
                }
                // ServerStorage is valid only for packages saved to SQL Server storage, which
                // CreatePackage does through SaveToSqlServerAs.
                newPkg.ProtectionLevel = Dts.DTSProtectionLevel.ServerStorage;
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodMessage(ClassName, Method, "Created package for table '" + BELMEVELTable + "'");

                // Variables used for history
                newPkg.Variables.Add("LastTimeStamp", false, "User", "");
                // The initial value fixes each variable's type: the two timestamps are strings,
                // HistoryType is a byte and HistoryPeriod an int. Result-set bindings must produce
                // values these types can hold.
                newPkg.Variables.Add("MaxTimeStamp", false, "User", "");
                newPkg.Variables.Add("HistoryType", false, "User", (byte)0);
                newPkg.Variables.Add("HistoryPeriod", false, "User", 0);
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodMessage(ClassName, Method, "Added package variables");

                // Create the connections
                AddConnection(MasterDbConn, "Belmevel_Analytics_Master", "Provides the connection string for the Analytics Master SQL database");
                // Connection names matter: SQL tasks refer to them through their Connection
                // property, and the data-flow helpers look them up with Connections["..."].
                // Renaming any of them breaks those lookups.
                AddConnection(BELMEVELDbConn, "Belmevel_Source", "Provides the connection string for the source BELMEVEL SQL database");
                AddConnection(SiteDbConn, "Belmevel_Analytics_Destination", "Provides the connection string for the Analytics SQL database");
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodMessage(ClassName, Method, "Added connection managers");

                // Add the steps
                int StepCount = 0;
                // The list order is the execution order. Its indexes also line up one-to-one with
                // the error tasks built further down.
                List<Dts.Executable> exeExtractSteps = new List<Dts.Executable>();
                // StepCount is pre-incremented, so task names are numbered from 1 while list
                // indexes start at 0.
                exeExtractSteps.Add(AddSQLTask(++StepCount, "Check BELMEVEL database and Site database version", "Belmevel_Analytics_Master", CheckVersionStep, false));
                exeExtractSteps.Add(AddSQLTask(++StepCount, string.Format("Check if Filter record is exists for {0}", StageTable), "Belmevel_Analytics_Master", CheckFilterStep, false));
                exeExtractSteps.Add(AddSQLTask(++StepCount, string.Format("Check null Filter_Value for {0}", StageTable), "Belmevel_Analytics_Master", CheckNullFilterStep, false));
                exeExtractSteps.Add(AddSQLTask(++StepCount, string.Format("Get last extracted Filter_Value for {0}", StageTable), "Belmevel_Analytics_Master", CheckFilterValue, false));
                // Converts the 1-based step number into a list index. After four tasks StepCount
                // is 4, so index 3 is the task that reads the last extracted value.
                int iLastTimeStampStep = StepCount - 1;
                exeExtractSteps.Add(InsertRecordsIntoTemp(++StepCount, CompanyId, SourceTable, TempTable, InsertTempRecordStep));
                exeExtractSteps.Add(AddSQLTask(++StepCount, string.Format("Get the maximum TimeStamp value from '{0}'", TempTable), "Belmevel_Analytics_Destination", MaxTimeStampValueStep, false));
                // StepCount is 6 here, so index 5 points at the max-timestamp task. That task's
                // result feeds the filter update three steps later.
                int iMaxTimeStampStep = StepCount - 1;
                exeExtractSteps.Add(AddSQLTask(++StepCount, string.Format("Update DateValidTo in '{0}'", StageTable), "Belmevel_Analytics_Destination", UpdateDateValidToStep, false));
                exeExtractSteps.Add(InsertRecordsIntoStage(++StepCount, TempTable, StageTable, InsertStageRecordStep));
                // This task and the history cleanup are the only ones built with BypassPrepare
                // true. They are also the two that receive parameter bindings below.
                exeExtractSteps.Add(AddSQLTask(++StepCount, "Update sysaf_SourceFilters with last extracted TimeStamp value", "Belmevel_Analytics_Master", UpdateSourceFiltersStep, true));
                // Index 8 is step 9. It receives User::MaxTimeStamp as its first parameter.
                int iSetSourceFilter = StepCount - 1;
                exeExtractSteps.Add(AddSQLTask(++StepCount, string.Format("Delete records from '{0}'", TempTable), "Belmevel_Analytics_Destination", DeleteTempRecordStep, false));
                exeExtractSteps.Add(AddSQLTask(++StepCount, string.Format("Get history retention type for table {0}", SourceTable), "Belmevel_Analytics_Master", RetentionTypeScript, false));
                // Indexes 10, 11 and 12 are steps 11, 12 and 13. The first two fill HistoryType
                // and HistoryPeriod, and the last consumes both values.
                int iRetentionTypeStep = StepCount - 1;
                exeExtractSteps.Add(AddSQLTask(++StepCount, string.Format("Get history retention period for table {0}", SourceTable), "Belmevel_Analytics_Master", RetentionPeriodScript, false));
                int iRetentionPeriodStep = StepCount - 1;
                exeExtractSteps.Add(AddSQLTask(++StepCount, string.Format("Remove history records from {0}", StageTable), "Belmevel_Analytics_Destination", RunHistoryCleanupScript, true));
                int iRetentionCleanup = StepCount - 1;
                // Bindings are attached after all tasks exist, using the saved indexes. Result
                // name "0" takes the first column of the single returned row.
                AddResultSet(exeExtractSteps[iLastTimeStampStep] as Dts.TaskHost, ResultSetType.ResultSetType_SingleRow, "0", "User::LastTimeStamp");
                AddResultSet(exeExtractSteps[iMaxTimeStampStep] as Dts.TaskHost, ResultSetType.ResultSetType_SingleRow, "0", "User::MaxTimeStamp");
                AddResultSet(exeExtractSteps[iRetentionTypeStep] as Dts.TaskHost, ResultSetType.ResultSetType_SingleRow, "0", "User::HistoryType");
                AddResultSet(exeExtractSteps[iRetentionPeriodStep] as Dts.TaskHost, ResultSetType.ResultSetType_SingleRow, "0", "User::HistoryPeriod");
                // The last two arguments are the parameter ordinal and a numeric data type code,
                // passed through unchanged to the binding.
                AddParameterBinding(exeExtractSteps[iSetSourceFilter] as Dts.TaskHost, "User::MaxTimeStamp", ParameterDirections.Input, 0, 129);
                // The cleanup task gets two positional parameters: HistoryType at ordinal 0 and
                // HistoryPeriod at ordinal 1.
                AddParameterBinding(exeExtractSteps[iRetentionCleanup] as Dts.TaskHost, "User::HistoryType", ParameterDirections.Input, 0, 17);
                AddParameterBinding(exeExtractSteps[iRetentionCleanup] as Dts.TaskHost, "User::HistoryPeriod", ParameterDirections.Input, 1, 3);

                // Step Extract Error
                StepCount = 0;
                // Must contain exactly as many entries as exeExtractSteps (13 each), because the
                // constraint loop indexes both lists with the same i.
                List<Dts.Executable> exeExtractErrSteps = new List<Dts.Executable>();
                exeExtractErrSteps.Add(AddStepError(++StepCount, "Site database version does not match the BELMEVEL database version"));
                exeExtractErrSteps.Add(AddStepError(++StepCount, string.Format("Error creating the Filter_Value record exists in sysaf_SourceFilters for table {0}", StageTable)));
                exeExtractErrSteps.Add(AddStepError(++StepCount, string.Format("Error initializing the Filter_Value column in sysaf_SourceFilters for table {0}", StageTable)));
                exeExtractErrSteps.Add(AddStepError(++StepCount, string.Format("Error reading the Filter_Value column in sysaf_SourceFilters for table {0}", StageTable)));
                exeExtractErrSteps.Add(AddStepError(++StepCount, string.Format("Error inserting records into {0}", TempTable)));
                exeExtractErrSteps.Add(AddStepError(++StepCount, string.Format("Error reading the maximum TimeStamp value for table {0}", BELMEVELTable)));
                exeExtractErrSteps.Add(AddStepError(++StepCount, string.Format("Error updating DateValidTo in table {0}", StageTable)));
                exeExtractErrSteps.Add(AddStepError(++StepCount, string.Format("Error inserting new records into table {0}", StageTable)));
                exeExtractErrSteps.Add(AddStepError(++StepCount, string.Format("Error updating the Filter_Value column in sysaf_SourceFilters for table {0}", StageTable)));
                exeExtractErrSteps.Add(AddStepError(++StepCount, string.Format("Error deleting records from table {0}", TempTable)));
                exeExtractErrSteps.Add(AddStepError(++StepCount, string.Format("Error reading history retention type for table {0}", StageTable)));
                exeExtractErrSteps.Add(AddStepError(++StepCount, string.Format("Error reading history retention period for table {0}", StageTable)));
                exeExtractErrSteps.Add(AddStepError(++StepCount, string.Format("Error deleting history records for table {0}", StageTable)));

                // Add the precedence constraints
                int iErrorStep = 0;
                // Wires the chain: each step goes to the next on success and to its own error task
                // on failure. For i = 4, the temp-table load goes on to step 6 or to error task 5.
                for (int i = 0; i < exeExtractSteps.Count; i++)
                {
                    iErrorStep = i + 1;
                    if (iErrorStep < exeExtractSteps.Count)
                    {
                        // The last step has no successor, so it gets only its failure link.
                        AddPrecedenceConstraint(exeExtractSteps[i], exeExtractSteps[iErrorStep], Dts.DTSExecResult.Success);
                    }
                    // The error task runs only if this step fails, and its RAISERROR makes the
                    // package fail with a message naming the step that went wrong.
                    AddPrecedenceConstraint(exeExtractSteps[i], exeExtractErrSteps[i], Dts.DTSExecResult.Failure);
                }
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodException(ClassName, Method, ex.Message, StartTime);
                throw ex;
            }
            finally
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodEnd(ClassName, Method, StartTime);
            }
        }
        /// <summary>
        /// Adds an OLE DB connection manager to newPkg. The Name given here is the key that the
        /// tasks and data flows use to find it.
        /// </summary>
        void AddConnection(string ConnectionString, string Name, string Description)
        {
            DateTime StartTime = DateTime.Now;
            string Method = "AddConnection";
            if (LogClass.ServerLogRequired)
                StartTime = LogClass.WriteMethodStart(ClassName, Method, Name, Description);

            try
            {
                // "OLEDB" selects the connection manager type; the connection string must
                // therefore be in OLE DB form.
                Dts.ConnectionManager cm = newPkg.Connections.Add("OLEDB");
                cm.ConnectionString = ConnectionString;
                cm.Name = Name;
                cm.Description = Description;
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodException(ClassName, Method, ex.Message, StartTime);
                throw ex;
            }
            finally
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodEnd(ClassName, Method, StartTime);
            }
        }
        /// <summary>
        /// Adds an Execute SQL task with inline SQL to newPkg and returns it as an Executable.
        /// Callers cast it back to TaskHost when binding results or parameters.
        /// </summary>
        Dts.Executable AddSQLTask(int StepCount, string Name, string ConnectionName, string Script, bool BypassPrepare)
        {
            DateTime StartTime = DateTime.Now;
            string Method = "AddSQLTask";
            if (LogClass.ServerLogRequired)
                StartTime = LogClass.WriteMethodStart(ClassName, Method, StepCount, Name, BypassPrepare);

            try
            {
                // "STOCK:SQLTask" is the moniker for the built-in Execute SQL task.
                Dts.Executable eTask = newPkg.Executables.Add("STOCK:SQLTask");
                Dts.TaskHost thSQLTask = eTask as Dts.TaskHost;
                // The 0# format pads to two digits, so step 5 is named "Step 05 - ..." and step 13
                // "Step 13 - ...", keeping names sorted in step order.
                thSQLTask.Name = string.Format("Step {0:0#} - {1}", StepCount, Name);
                // Properties are set through the TaskHost property bag by name. A misspelled name
                // fails when the package is built, not when it runs.
                thSQLTask.Properties["BypassPrepare"].SetValue(thSQLTask, BypassPrepare);
                thSQLTask.Properties["Connection"].SetValue(thSQLTask, ConnectionName);
                thSQLTask.Properties["SqlStatementSource"].SetValue(thSQLTask, Script);
                // DirectInput means SqlStatementSource holds the SQL text itself rather than a
                // reference to a file or variable.
                thSQLTask.Properties["SqlStatementSourceType"].SetValue(thSQLTask, SqlStatementSourceType.DirectInput);

                return eTask;
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodException(ClassName, Method, ex.Message, StartTime);
                throw ex;
            }
            finally
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodEnd(ClassName, Method, StartTime);
            }
        }
        /// <summary>
        /// Adds a data flow that reads new rows from the source connection, adds a constant
        /// Company_Id column, and fast-loads the result into [dbo].[TempTable] on the destination
        /// connection. Building it reads column metadata from both live databases, so both must be
        /// reachable when the package is created.
        /// </summary>
        Dts.Executable InsertRecordsIntoTemp(int StepCount, int CompanyId, string BELMEVELTable, string TempTable, string Script)
        {
            DateTime StartTime = DateTime.Now;
            string Method = "InsertRecordsIntoTemp";
            if (LogClass.ServerLogRequired)
                StartTime = LogClass.WriteMethodStart(ClassName, Method, StepCount, CompanyId, BELMEVELTable, TempTable);

            try
            {
                // "STOCK:PipelineTask" creates a data flow task, whose inner object is the
                // MainPipe configured below.
                Dts.Executable eInsertTmp = newPkg.Executables.Add("STOCK:PipelineTask");
                Dts.TaskHost thInsertTmp = eInsertTmp as Dts.TaskHost;
                thInsertTmp.Name = string.Format("Step {0:0#} - Insert all records into '{1}'", StepCount, TempTable);

                // Create the data flow to get data and the transformations
                MainPipe pipeMain = thInsertTmp.InnerObject as MainPipe;
                // Component errors, warnings and information raised while building the flow are
                // routed to this handler, which stores the text for the catch block below.
                ComponentEventHandler eventHandler = new ComponentEventHandler();
                pipeMain.Events = Dts.DtsConvert.GetExtendedInterface(eventHandler);

                // Create the OLE DB source
                IDTSComponentMetaData100 metaOleDbSource = pipeMain.ComponentMetaDataCollection.New();
                // ValidateExternalMetadata makes the source check its cached column list against
                // the database during validation.
                metaOleDbSource.ComponentClassID = "DTSAdapter.OleDbSource";
                metaOleDbSource.ValidateExternalMetadata = true;
                metaOleDbSource.Name = "Ole DB Source";
                // Instantiate returns the design-time interface. ProvideComponentProperties must
                // run first to give the component its default properties, inputs and outputs.
                IDTSDesigntimeComponent100 dcSource = metaOleDbSource.Instantiate();
                dcSource.ProvideComponentProperties();
                Dts.ConnectionManager cSource = newPkg.Connections["Belmevel_Source"];
                // The runtime connection slot 0 needs both the wrapped manager and its ID to
                // resolve the connection.
                metaOleDbSource.RuntimeConnectionCollection[0].ConnectionManager = Dts.DtsConvert.GetExtendedInterface(cSource);
                metaOleDbSource.RuntimeConnectionCollection[0].ConnectionManagerID = cSource.ID;
                // Maps the query's first parameter marker to User::LastTimeStamp, so the source
                // query receives the value that step 4 read.
                dcSource.SetComponentProperty("ParameterMapping", "\"0\",User::LastTimeStamp;");
                // OpenRowset is set, but with AccessMode 2 the SqlCommand below is the query that
                // runs.
                dcSource.SetComponentProperty("OpenRowset", BELMEVELTable);
                dcSource.SetComponentProperty("AccessMode", 2); // SQL Command
                dcSource.SetComponentProperty("SqlCommand", Script);
                // Acquire, reinitialize and release must run in this order: ReinitializeMetaData
                // reads the query's output columns over the open connection, and those columns
                // feed the rest of the flow.
                dcSource.AcquireConnections(null);
                dcSource.ReinitializeMetaData();
                dcSource.ReleaseConnections();
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodMessage(ClassName, Method, "Created the data flow OLE DB Source step");

                // Add the derived column to set the company id
                IDTSComponentMetaData100 metaDerivedColumn = pipeMain.ComponentMetaDataCollection.New();
                // The Derived Column transform stamps every row with the company id passed to this
                // method.
                metaDerivedColumn.Name = "Insert Company Parameter";
                metaDerivedColumn.ComponentClassID = "DTSTransform.DerivedColumn";
                IDTSDesigntimeComponent100 dcDrvColumn = metaDerivedColumn.Instantiate();
                dcDrvColumn.ProvideComponentProperties();
                // A Derived Column has no external table behind its input, so external metadata is
                // switched off for it.
                metaDerivedColumn.InputCollection[0].ExternalMetadataColumnCollection.IsUsed = false;
                metaDerivedColumn.InputCollection[0].HasSideEffects = false;
                IDTSOutput100 output = metaDerivedColumn.OutputCollection[0];
                // Inserts Company_Id at position 0 of the output as a 4-byte integer column.
                IDTSOutputColumn100 outputCol_NewCompanyId = dcDrvColumn.InsertOutputColumnAt(output.ID, 0, "Company_Id", "BELMEVEL Company Id");
                dcDrvColumn.SetOutputColumnDataTypeProperties(output.ID, outputCol_NewCompanyId.ID, DataType.DT_I4, 0, 0, 0, 0);
                // The expression is the id as a literal. CompanyId 12 gives expression "12", so
                // every row leaving this component carries 12.
                dcDrvColumn.SetOutputColumnProperty(output.ID, outputCol_NewCompanyId.ID, "Expression", CompanyId.ToString());
                dcDrvColumn.SetOutputColumnDataTypeProperties(output.ID, outputCol_NewCompanyId.ID, DataType.DT_I4, 0, 0, 0, 0);
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodMessage(ClassName, Method, "Created the data flow Derived column step");

                // Connect the OLE DB Source to the Derived Column
                IDTSPath100 pathDataFlow = pipeMain.PathCollection.New();
                // Attaching the path propagates the source's columns to the derived column's
                // input, so they pass through to the destination.
                pathDataFlow.AttachPathAndPropagateNotifications(metaOleDbSource.OutputCollection[0], metaDerivedColumn.InputCollection[0]);
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodMessage(ClassName, Method, "Created the data flow Row count step");

                // Add the OLE DB Destination
                IDTSComponentMetaData100 metaOleDbDest = pipeMain.ComponentMetaDataCollection.New();
                metaOleDbDest.Name = "OLE DB Destination";
                metaOleDbSource.ValidateExternalMetadata = true;
                metaOleDbDest.ComponentClassID = "DTSAdapter.OleDbDestination";
                // The destination uses the managed wrapper type, which exposes SetUsageType and
                // MapInputColumn for the column mapping below.
                CManagedComponentWrapper dcDest = metaOleDbDest.Instantiate();
                dcDest.ProvideComponentProperties();

                // Connect the Derived Column to the OLE DB Destination
                pathDataFlow = pipeMain.PathCollection.New();
                // The path must be attached before the virtual input is read, so that the upstream
                // columns plus Company_Id appear as available columns.
                pathDataFlow.AttachPathAndPropagateNotifications(metaDerivedColumn.OutputCollection[0], metaOleDbDest.InputCollection[0]);

                // The temp table lives on the destination connection, the same database that later
                // steps query and clear.
                Dts.ConnectionManager cDest = newPkg.Connections["Belmevel_Analytics_Destination"];
                metaOleDbDest.RuntimeConnectionCollection[0].ConnectionManager = Dts.DtsConvert.GetExtendedInterface(cDest);
                metaOleDbDest.RuntimeConnectionCollection[0].ConnectionManagerID = cDest.ID;

                // The fast-load settings make the load take a table lock and check constraints.
                // With KeepIdentity off, the destination generates identity values; with KeepNulls
                // on, nulls are inserted instead of column defaults.
                dcDest.SetComponentProperty("AccessMode", 3); // Table or view - fast load
                dcDest.SetComponentProperty("OpenRowset", string.Format("[dbo].[{0}]", TempTable));
                dcDest.SetComponentProperty("FastLoadKeepIdentity", false);
                dcDest.SetComponentProperty("FastLoadKeepNulls", true);
                dcDest.SetComponentProperty("FastLoadOptions", "TABLOCK,CHECK_CONSTRAINTS");

                // The virtual input lists every upstream column available to the destination,
                // whether or not it is mapped yet.
                IDTSInput100 input = metaOleDbDest.InputCollection[0];
                IDTSVirtualInput100 vInput = input.GetVirtualInput();
                IDTSVirtualInputColumnCollection100 vColInColn = vInput.VirtualInputColumnCollection;
                // ReinitializeMetaData fills ExternalMetadataColumnCollection from the live temp
                // table; the name lookups in the loop below depend on it.
                dcDest.AcquireConnections(null);
                dcDest.ReinitializeMetaData();
                dcDest.ReleaseConnections();
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodMessage(ClassName, Method, "Created the data flow OLE DB Destination step");

                // Remap the columns explicitly 
                foreach (IDTSVirtualInputColumn100 vCol in vColInColn)
                {
                    // Marks each upstream column as used read-only, creating the matching input
                    // column whose name is used for the lookup.
                    IDTSInputColumn100 destColn = dcDest.SetUsageType(input.ID, vInput, vCol.LineageID, DTSUsageType.UT_READONLY);
                    // Mapping is by exact column name, so every upstream column, Company_Id
                    // included, needs a same-named column in the temp table.
                    IDTSExternalMetadataColumn100 extCol = input.ExternalMetadataColumnCollection[destColn.Name];
                    // Links the input column to its external column, which determines the table
                    // column it is written to.
                    dcDest.MapInputColumn(input.ID, destColn.ID, extCol.ID);
                }
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodMessage(ClassName, Method, "Remapped the columns");

                // Validate the meta data
                dcDest.Validate();
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodMessage(ClassName, Method, "Validation complete");

                return eInsertTmp;
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodException(ClassName, Method, ex.Message, StartTime);

                // If the event handler captured nothing, the original exception is rethrown
                // unchanged.
                if (string.IsNullOrEmpty(OLAPHelper.DataFlowException))
                {
                    // There is no error from the data flow events handler - use the method exception
                    throw ex;
                }
                // Use the data flow error if there is one
                string sMessage = OLAPHelper.DataFlowException;
                // Cleared after reading, so a later build in the same process does not report this
                // message again.
                OLAPHelper.DataFlowException = string.Empty;
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodException(ClassName, Method, "Internal error: " + sMessage, StartTime);
                // The handler keeps only the last event text, and Information and Warning events
                // also overwrite it. The message thrown here is therefore the last event of any
                // kind.
                throw new Exception(sMessage);
            }
            finally
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodEnd(ClassName, Method, StartTime);
            }
        }
        /// <summary>
        /// Adds a data flow that runs Script against the temp table and fast-loads the rows into
        /// [dbo].[StageTable]. Both ends use the destination connection, and columns are mapped by
        /// name the same way as in InsertRecordsIntoTemp.
        /// </summary>
        Dts.Executable InsertRecordsIntoStage(int StepCount, string TempTable, string StageTable, string Script)
        {
            DateTime StartTime = DateTime.Now;
            string Method = "InsertRecordsIntoStage";
            if (LogClass.ServerLogRequired)
                StartTime = LogClass.WriteMethodStart(ClassName, Method, StepCount, TempTable, StageTable);

            try
            {
                Dts.Executable eInsertRecords = newPkg.Executables.Add("STOCK:PipelineTask");
                Dts.TaskHost thInsertRecords = eInsertRecords as Dts.TaskHost;
                thInsertRecords.Name = string.Format("Step {0:0#} - Insert new records into '{1}'", StepCount, StageTable);

                // Create the data flow to get data and the transformations
                MainPipe pipeMain = thInsertRecords.InnerObject as MainPipe;
                // As in the temp load, component events are captured so that the catch block can
                // report the data-flow message instead of a generic failure.
                ComponentEventHandler eventHandler = new ComponentEventHandler();
                pipeMain.Events = Dts.DtsConvert.GetExtendedInterface(eventHandler);

                // Create the OLE DB source
                IDTSComponentMetaData100 metaOleDbSource = pipeMain.ComponentMetaDataCollection.New();
                metaOleDbSource.ComponentClassID = "DTSAdapter.OleDbSource";
                metaOleDbSource.ValidateExternalMetadata = true;
                metaOleDbSource.Name = "OLE DB Source";
                IDTSDesigntimeComponent100 dcSource = metaOleDbSource.Instantiate();
                dcSource.ProvideComponentProperties();
                // The source is the destination database here, because the temp table filled by
                // step 5 lives there.
                Dts.ConnectionManager cSource = newPkg.Connections["Belmevel_Analytics_Destination"];
                metaOleDbSource.RuntimeConnectionCollection[0].ConnectionManager = Dts.DtsConvert.GetExtendedInterface(cSource);
                metaOleDbSource.RuntimeConnectionCollection[0].ConnectionManagerID = cSource.ID;
                dcSource.SetComponentProperty("OpenRowset", TempTable);
                dcSource.SetComponentProperty("AccessMode", 2); // SQL Command
                dcSource.SetComponentProperty("SqlCommand", Script);
                dcSource.AcquireConnections(null);
                dcSource.ReinitializeMetaData();
                dcSource.ReleaseConnections();
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodMessage(ClassName, Method, "Created the data flow OLE DB Source step");

                // Add the OLE DB Destination
                IDTSComponentMetaData100 metaOleDbDest = pipeMain.ComponentMetaDataCollection.New();
                // There is no transform in between, so the query's columns go straight to the
                // stage table and must match its column names.
                metaOleDbDest.Name = "OLE DB Destination";
                metaOleDbSource.ValidateExternalMetadata = true;
                metaOleDbDest.ComponentClassID = "DTSAdapter.OleDbDestination";
                CManagedComponentWrapper dcDest = metaOleDbDest.Instantiate();
                dcDest.ProvideComponentProperties();

                // Connect the OLE DB Source to the OLE DB Destination
                IDTSPath100 pathDataFlow = pipeMain.PathCollection.New();
                // The source connects directly to the destination input, making the query's
                // columns the destination's available columns.
                pathDataFlow.AttachPathAndPropagateNotifications(metaOleDbSource.OutputCollection[0], metaOleDbDest.InputCollection[0]);

                Dts.ConnectionManager cDest = newPkg.Connections["Belmevel_Analytics_Destination"];
                metaOleDbDest.RuntimeConnectionCollection[0].ConnectionManager = Dts.DtsConvert.GetExtendedInterface(cDest);
                metaOleDbDest.RuntimeConnectionCollection[0].ConnectionManagerID = cDest.ID;

                dcDest.SetComponentProperty("AccessMode", 3); // Table or view - fast load
                dcDest.SetComponentProperty("OpenRowset", string.Format("[dbo].[{0}]", StageTable));
                dcDest.SetComponentProperty("FastLoadKeepIdentity", false);
                dcDest.SetComponentProperty("FastLoadKeepNulls", true);
                dcDest.SetComponentProperty("FastLoadOptions", "TABLOCK,CHECK_CONSTRAINTS");

                IDTSInput100 input = metaOleDbDest.InputCollection[0];
                IDTSVirtualInput100 vInput = input.GetVirtualInput();
                IDTSVirtualInputColumnCollection100 vColInColn = vInput.VirtualInputColumnCollection;
                dcDest.AcquireConnections(null);
                dcDest.ReinitializeMetaData();
                dcDest.ReleaseConnections();
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodMessage(ClassName, Method, "Created the data flow OLE DB Destination step");

                // Remap the columns explicitly 
                foreach (IDTSVirtualInputColumn100 vCol in vColInColn)
                {
                    // Each column returned by the query is marked as used, so a column with no
                    // same-named stage column makes the mapping fail.
                    IDTSInputColumn100 destColn = dcDest.SetUsageType(input.ID, vInput, vCol.LineageID, DTSUsageType.UT_READONLY);
                    IDTSExternalMetadataColumn100 extCol = input.ExternalMetadataColumnCollection[destColn.Name];
                    dcDest.MapInputColumn(input.ID, destColn.ID, extCol.ID);
                }
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodMessage(ClassName, Method, "Remapped the columns");

                // Validate the meta data
                dcDest.Validate();
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodMessage(ClassName, Method, "Validation complete");

                return eInsertRecords;
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodException(ClassName, Method, ex.Message, StartTime);

                // Same reporting rule as in the temp load: a captured data-flow message, if any,
                // replaces the original exception text.
                if (string.IsNullOrEmpty(OLAPHelper.DataFlowException))
                {
                    // There is no error from the data flow events handler - use the method exception
                    throw ex;
                }
                // Use the data flow error if there is one
                string sMessage = OLAPHelper.DataFlowException;
                // Reset here too, so the shared message does not carry over into the next build.
                OLAPHelper.DataFlowException = string.Empty;
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodException(ClassName, Method, "Internal error: " + sMessage, StartTime);
                throw new Exception(sMessage);
            }
            finally
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodEnd(ClassName, Method, StartTime);
            }
        }
        /// <summary>
        /// Adds an Execute SQL task on the master connection whose only job is to raise an error
        /// carrying ErrorMessage. It is reached only through a failure constraint from its matching
        /// step.
        /// </summary>
        Dts.Executable AddStepError(int StepCount, string ErrorMessage)
        {
            DateTime StartTime = DateTime.Now;
            string Method = "AddStepError";
            if (LogClass.ServerLogRequired)
                StartTime = LogClass.WriteMethodStart(ClassName, Method, StepCount, ErrorMessage);

            try
            {
                Dts.Executable eTask = newPkg.Executables.Add("STOCK:SQLTask");
                Dts.TaskHost thSQLTask = eTask as Dts.TaskHost;
                // Named "Step 03 Error - ..." for index 3, so each error task sorts next to the
                // step it handles.
                thSQLTask.Name = string.Format("Step {0:0#} Error - {1}", StepCount, ErrorMessage);
                thSQLTask.Properties["BypassPrepare"].SetValue(thSQLTask, false);
                thSQLTask.Properties["Connection"].SetValue(thSQLTask, "Belmevel_Analytics_Master");
                // Single quotes are doubled so the text stays inside the SQL literal: O'Brien
                // becomes O''Brien. A null message becomes an empty one.
                string SqlMessage = (ErrorMessage ?? string.Empty).Replace("'", "''");
                // Severity 16 makes RAISERROR fail the task, so the package reports this message
                // as its error.
                thSQLTask.Properties["SqlStatementSource"].SetValue(thSQLTask, string.Format("RAISERROR('{0}', 16, 1)", SqlMessage));
                thSQLTask.Properties["SqlStatementSourceType"].SetValue(thSQLTask, SqlStatementSourceType.DirectInput);

                return eTask;
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodException(ClassName, Method, ex.Message, StartTime);
                throw ex;
            }
            finally
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodEnd(ClassName, Method, StartTime);
            }
        }
        /// <summary>
        /// Makes an Execute SQL task return a result set and binds one result column to a package
        /// variable. It writes binding 0, so it is meant to be called once per task.
        /// </summary>
        void AddResultSet(Dts.TaskHost thStep, ResultSetType resultSetType, string resultName, string Variable)
        {
            DateTime StartTime = DateTime.Now;
            string Method = "AddResultSet";
            if (LogClass.ServerLogRequired)
                StartTime = LogClass.WriteMethodStart(ClassName, Method, thStep, resultSetType, resultName, Variable);

            try
            {
                // Result set
                IDTSExecuteSQL iExecuteSQL = (IDTSExecuteSQL)thStep.InnerObject;
                // Setting ResultSetType to SingleRow makes the task expect exactly one row, whose
                // column named by resultName is copied into the variable.
                iExecuteSQL.ResultSetType = resultSetType;
                // Add creates an empty binding; GetBinding(0) then fetches the first binding on
                // the task, which is this one only when the task had none before.
                iExecuteSQL.ResultSetBindings.Add();
                IDTSResultBinding res = iExecuteSQL.ResultSetBindings.GetBinding(0);
                res.ResultName = resultName;
                res.DtsVariableName = Variable;
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodException(ClassName, Method, ex.Message, StartTime);
                throw ex;
            }
            finally
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodEnd(ClassName, Method, StartTime);
            }
        }
        /// <summary>
        /// Adds one input or output parameter binding to an Execute SQL task. Calling it again adds
        /// another binding, so the cleanup step ends up with two.
        /// </summary>
        void AddParameterBinding(Dts.TaskHost thStep, string Variable, ParameterDirections Direction, int ParameterNum, int DataType)
        {
            DateTime StartTime = DateTime.Now;
            string Method = "AddParameterBinding";
            if (LogClass.ServerLogRequired)
                StartTime = LogClass.WriteMethodStart(ClassName, Method, Variable, ParameterNum, DataType);

            try
            {
                // Parameter binding
                IDTSExecuteSQL iExecuteSQL = (IDTSExecuteSQL)thStep.InnerObject;
                // Unlike result bindings, Add returns the new binding directly, so multiple
                // parameters per task do not overwrite each other.
                IDTSParameterBinding pbind = iExecuteSQL.ParameterBindings.Add();
                pbind.DtsVariableName = Variable;
                pbind.ParameterDirection = Direction;
                // The ordinal is stored as the parameter name; 0 and 1 match the first and second
                // parameter markers in the SQL by position.
                pbind.ParameterName = ParameterNum;
                pbind.DataType = DataType;
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodException(ClassName, Method, ex.Message, StartTime);
                throw ex;
            }
            finally
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodEnd(ClassName, Method, StartTime);
            }
        }
        /// <summary>
        /// Links two executables in newPkg so that toStep runs only when fromStep ends with
        /// Condition.
        /// </summary>
        void AddPrecedenceConstraint(Dts.Executable fromStep, Dts.Executable toStep, Dts.DTSExecResult Condition)
        {
            DateTime StartTime = DateTime.Now;
            string Method = "AddPrecedenceConstraint";
            if (LogClass.ServerLogRequired)
                StartTime = LogClass.WriteMethodStart(ClassName, Method);

            try
            {
                Dts.PrecedenceConstraint pcA = newPkg.PrecedenceConstraints.Add(fromStep, toStep);
                // Value selects the outcome that satisfies the constraint: Success for the main
                // chain and Failure for the error branches.
                pcA.Value = Condition;
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodException(ClassName, Method, ex.Message, StartTime);
                throw ex;
            }
            finally
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodEnd(ClassName, Method, StartTime);
            }
        }
        /// <summary>
        /// Makes sure a three-level folder path exists in SSIS server storage: the fixed root, then
        /// the site folder, then a "Company {code} - {description}" folder. Returns the full
        /// company folder path. Existing folders are left as they are, so repeated calls are
        /// harmless.
        /// </summary>
        string CreateSSISFolders(string CompanyCode, string CompanyDescription, string SiteDescription, string ssisServer)
        {
            DateTime StartTime = DateTime.Now;
            string Method = "CreateSSISFolders";
            if (LogClass.ServerLogRequired)
                StartTime = LogClass.WriteMethodStart(ClassName, Method, CompanyCode, CompanyDescription, SiteDescription, ssisServer);

            try
            {
                // Check that characters are not invalid
                List<char> lstInvalidChars = GetInvalidChars();
                // Only the two descriptions are cleaned; CompanyCode goes into the folder name
                // unchanged.
                string cleanSiteDescription = SiteDescription;
                string cleanCompanyDescription = CompanyDescription;
                // Each invalid character is replaced with an underscore, so a site described as
                // A:B gives the folder A_B. A null description fails here, because Contains is
                // called on it.
                for (int i = 0; i < lstInvalidChars.Count; i++)
                {
                    if (cleanSiteDescription.Contains(lstInvalidChars[i].ToString()))
                    {
                        cleanSiteDescription = cleanSiteDescription.Replace(lstInvalidChars[i], '_');
                    }
                    if (cleanCompanyDescription.Contains(lstInvalidChars[i].ToString()))
                    {
                        cleanCompanyDescription = cleanCompanyDescription.Replace(lstInvalidChars[i], '_');
                    }
                }
                // The parent of the root folder is the storage root itself.
                string ParentFolderName = "\\";

                string NewFolderName = "BELMEVEL Analytics";
                string FullFolderName = "BELMEVEL Analytics";
                // Each level is checked and created separately, in order, because a folder can
                // only be created once its parent exists.
                if (!app.FolderExistsOnSqlServer(FullFolderName, ssisServer, null, null))
                {
                    app.CreateFolderOnSqlServer(ParentFolderName, NewFolderName, ssisServer, null, null);
                    if (LogClass.ServerLogRequired)
                        LogClass.WriteMethodMessage(ClassName, Method, string.Format("Created '{0}' folder on integration server '{1}'", NewFolderName, ssisServer));
                }

                // The site folder is created under the root, named by the cleaned site
                // description.
                ParentFolderName = "\\BELMEVEL Analytics";
                NewFolderName = cleanSiteDescription;
                FullFolderName = "\\BELMEVEL Analytics\\" + NewFolderName;
                if (!app.FolderExistsOnSqlServer(FullFolderName, ssisServer, null, null))
                {
                    app.CreateFolderOnSqlServer(ParentFolderName, NewFolderName, ssisServer, null, null);
                    if (LogClass.ServerLogRequired)
                        LogClass.WriteMethodMessage(ClassName, Method, string.Format("Created '{0}' folder on integration server '{1}'", NewFolderName, ssisServer));
                }

                // The company folder sits under the site folder. Code 01 and description Sales
                // give "Company 01 - Sales".
                ParentFolderName = "\\BELMEVEL Analytics\\" + cleanSiteDescription;
                NewFolderName = "Company " + CompanyCode + " - " + cleanCompanyDescription;
                FullFolderName = ParentFolderName + "\\" + NewFolderName;
                if (!app.FolderExistsOnSqlServer(FullFolderName, ssisServer, null, null))
                {
                    app.CreateFolderOnSqlServer(ParentFolderName, NewFolderName, ssisServer, null, null);
                    if (LogClass.ServerLogRequired)
                        LogClass.WriteMethodMessage(ClassName, Method, string.Format("Created '{0}' folder on integration server '{1}'", NewFolderName, ssisServer));
                }
                // The path of the deepest folder is returned; CreatePackage appends the table name
                // to it to form the package path.
                return FullFolderName;
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodException(ClassName, Method, ex.Message, StartTime);
                throw ex;
            }
            finally
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodEnd(ClassName, Method, StartTime);
            }
        }
        /// <summary>
        /// Returns the union of the platform's invalid path and file-name characters with
        /// duplicates removed, path characters first. The set depends on the operating system the
        /// code runs on.
        /// </summary>
        List<char> GetInvalidChars()
        {
            DateTime StartTime = DateTime.Now;
            string Method = "GetInvalidChars";
            if (LogClass.ServerLogRequired)
                StartTime = LogClass.WriteMethodStart(ClassName, Method);

            try
            {
                // Use the OS to find invalid path and file name characters
                char[] PathChars = Path.GetInvalidPathChars();
                char[] FileNameChars = Path.GetInvalidFileNameChars();

                // The Contains checks keep each character once even though the two source arrays
                // overlap.
                List<char> lstReturn = new List<char>();
                for (int i = 0; i < PathChars.Length; i++)
                {
                    if (!lstReturn.Contains(PathChars[i]))
                    {
                        lstReturn.Add(PathChars[i]);
                    }
                }
                for (int j = 0; j < FileNameChars.Length; j++)
                {
                    if (!lstReturn.Contains(FileNameChars[j]))
                    {
                        lstReturn.Add(FileNameChars[j]);
                    }
                }
                return lstReturn;
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodException(ClassName, Method, ex.Message, StartTime);
                throw ex;
            }
            finally
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodEnd(ClassName, Method, StartTime);
            }
        }
        #endregion

        /// <summary>
        /// Receives component events from the data flows built here. Errors, warnings and
        /// information messages are logged and stored in OLAPHelper.DataFlowException; all other
        /// events are ignored.
        /// </summary>
        class ComponentEventHandler : Dts.IDTSComponentEvents
        {
            /// <summary>
            /// Every handled event overwrites the stored message, so after a build only the most
            /// recent event's text remains.
            /// </summary>
            void HandleEvent(string type, string subComponent, string description)
            {
                if (LogClass.ServerLogRequired)
                    LogClass.WriteMethodMessage("ComponentEventHandler", "HandleEvent", string.Format("[{0}] {1}: {2}", type, subComponent, description));
                // Stored in a static field, so the text is visible to the insert helpers' catch
                // blocks without passing the handler around.
                OLAPHelper.DataFlowException = description;
            }

            /// <summary>
            /// Breakpoints, custom events and progress have empty bodies, so they are neither
            /// logged nor stored.
            /// </summary>
            public void FireBreakpointHit(Dts.BreakpointTarget breakpointTarget)
            {
            }

            public void FireCustomEvent(string eventName, string eventText, ref object[] arguments, string subComponent, ref bool fireAgain)
            {
            }

            /// <summary>
            /// Errors go through the same path as warnings and information, differing only in the
            /// type label written to the log.
            /// </summary>
            public bool FireError(int errorCode, string subComponent, string description, string helpFile, int helpContext)
            {
                HandleEvent("Error", subComponent, description);
                return true;
            }

            /// <summary>
            /// Information messages also replace the stored text, so an error recorded earlier can
            /// be overwritten by a later informational message.
            /// </summary>
            public void FireInformation(int informationCode, string subComponent, string description, string helpFile, int helpContext, ref bool fireAgain)
            {
                HandleEvent("Information", subComponent, description);
            }

            public void FireProgress(string progressDescription, int percentComplete, int progressCountLow, int progressCountHigh, string subComponent, ref bool fireAgain)
            {
            }

            public bool FireQueryCancel()
            {
                return true;
            }

            /// <summary>
            /// Warnings are stored the same way, and the insert helpers then throw with that text
            /// if the build fails.
            /// </summary>
            public void FireWarning(int warningCode, string subComponent, string description, string helpFile, int helpContext)
            {
                HandleEvent("Warning", subComponent, description);
            }
        }
        /// <summary>
        /// Carries the last data-flow message between ComponentEventHandler and the insert helpers'
        /// catch blocks.
        /// </summary>
        internal static class OLAPHelper
        {
            /// <summary>
            /// Static and shared by every instance and thread in the process. CreateTablePackage
            /// resets it at the start, and the catch blocks clear it after reading.
            /// </summary>
            internal static string DataFlowException;
        }
    }
}
