/*
 * Checks DataOlap2014's log file. A successful call writes a start line with its arguments and an
 * end line with the elapsed time. A failing call writes an exception line and the exception still
 * reaches the caller. With logging off no file appears.
 */
using System;
using System.IO;
using Xunit;

namespace BELMEVEL.Analytics.Olap2014.Tests
{
    public class LoggingTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test writes to its own file.
        /// </summary>
        readonly string LogFile = Path.Combine(StubServers.Folder, Guid.NewGuid().ToString("N") + ".log");

        [Fact]
        public void SuccessfulCallLogsItsStartAndEnd()
        {
            DataOlap2014 Olap = new DataOlap2014(true, LogFile);
            Olap.GetDatabaseId(StubServers.AnalysisServer("LogStart"), "Sales");

            string[] Lines = File.ReadAllLines(LogFile);
            Assert.Equal(2, Lines.Length);
            // The arguments are joined with ", " after the full method name.
            Assert.Contains("Start | BELMEVEL.Analytics.Olap2014.DataOlap2014.GetDatabaseId | LogStart, Sales", Lines[0]);
            Assert.Contains("End | BELMEVEL.Analytics.Olap2014.DataOlap2014.GetDatabaseId | Elapsed", Lines[1]);
        }

        [Fact]
        public void UnknownDatabaseThrowsAndIsLogged()
        {
            DataOlap2014 Olap = new DataOlap2014(true, LogFile);
            string Server = StubServers.AnalysisServer("LogFail");

            Exception Dropped = Assert.Throws<Exception>(() => Olap.DropDatabase(Server, "Missing"));
            // CloneDatabase throws the same not-found message as DropDatabase.
            Exception Cloned = Assert.Throws<Exception>(() => Olap.CloneDatabase(Server, "Missing", "Copy"));
            Assert.Equal("Database 'Missing' not found on Analysis Server 'LogFail'.", Dropped.Message);
            Assert.Equal(Dropped.Message, Cloned.Message);
            Assert.Contains("Exception | BELMEVEL.Analytics.Olap2014.DataOlap2014.DropDatabase | " + Dropped.Message, File.ReadAllText(LogFile));
        }

        [Fact]
        public void NothingIsLoggedWhenLoggingIsOff()
        {
            new DataOlap2014(false, LogFile).ServerMode(StubServers.AnalysisServer("LogOff"));

            // With logging off even the file is never created.
            Assert.False(File.Exists(LogFile));
        }
    }
}
