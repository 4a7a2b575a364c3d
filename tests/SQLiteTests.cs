using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using ObviNex;
using Xunit;

namespace HCdirSync.Tests
{
    // ObviNex.SQLite on a new database in a temporary installation folder (the schema is created on first use)
    public class SQLiteTests : IDisposable
    {
        #region setup
        private readonly string szInstallPath;

        public SQLiteTests()
        {
            szInstallPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(szInstallPath);
        }

        public void Dispose()
        {
            Directory.Delete(szInstallPath, true);
        }
        #endregion

        [Fact]
        public void AuditLogsOfTheDayHoldTheEndedSession()
        {
            SQLite oDB = new SQLite(szInstallPath, "Default", true);
            int iSessionId = oDB.SessionStart("admin");
            Assert.True(oDB.LogAction(iSessionId, "admin", "Local domain contoso.com added", false), oDB.GetError());
            Assert.True(oDB.SessionEnd(iSessionId), oDB.GetError());

            string szDay = DateTime.Now.ToString("yyyy-MM-dd");
            List<AuditLogItem> oLogs = oDB.GetAuditLogs(szDay + " 00:00:00", szDay + " 23:59:59");
            oDB.Close();

            AuditLogItem oItem = Assert.Single(oLogs);
            Assert.Equal("Local domain contoso.com added", oItem.Details);
            Assert.Equal("admin", oItem.Username);
            Assert.StartsWith(szDay, oItem.ActionTime);
            Assert.NotEqual("", oItem.LoginTime);
            Assert.NotEqual("", oItem.LogoutTime);
        }

        [Fact]
        public void LinkedUserRoundTrip()
        {
            SQLite oDB = new SQLite(szInstallPath, "Default", false);
            Assert.True(oDB.SetLinkedUserGUID("jdoe", "guid-1", true), oDB.GetError());
            Assert.True(oDB.SetLinkedUserGUID("jdoe", "guid-2", true), oDB.GetError());
            Assert.Equal("guid-2", oDB.GetLinkedUserGUID("jdoe", true));
            Assert.Equal("", oDB.GetLinkedUserGUID("jdoe", false));

            Assert.Equal("guid-2", oDB.DeleteLinkedUser("jdoe", true));
            Assert.Equal("", oDB.GetLinkedUserGUID("jdoe", true));
            oDB.Close();
        }

        [Fact]
        public void LogProcRecvdWritesProcessRow()
        {
            SQLite oDB = new SQLite(szInstallPath, "Default", true);
            int iProcId = oDB.LogProc("Default", "ADAttSync");
            Assert.True(iProcId > 0, oDB.GetError());
            Assert.True(oDB.LogProcRecvd(iProcId, 4242, "Process received. Local AD root path: OU=Sales"), oDB.GetError());
            oDB.Close();

            using (SQLiteConnection oConn = new SQLiteConnection("Data Source=" + Path.Combine(szInstallPath, SQLite.AUDITDB)))
            using (SQLiteCommand oCmd = new SQLiteCommand("select SessionId, ProcessId, ParamRecvd from ProcessRecvdParams", oConn))
            {
                oConn.Open();
                using (SQLiteDataReader oReader = oCmd.ExecuteReader())
                {
                    Assert.True(oReader.Read());
                    Assert.Equal(iProcId, Convert.ToInt32(oReader["SessionId"]));
                    Assert.Equal(4242, Convert.ToInt32(oReader["ProcessId"]));
                    Assert.Equal("Process received. Local AD root path: OU=Sales", oReader["ParamRecvd"].ToString());
                    Assert.False(oReader.Read());
                }
            }
        }
    }
}
