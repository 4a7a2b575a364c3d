using System.IO;
using ObviNex;
using Xunit;

namespace HCdirSync.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void ErrorLevelLogWritesOnlyErrors()
        {
            string szFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".log");
            Logging oLog = new Logging(szFile, Logging.logType.Error, "", "", "Default", false);
            oLog.Log(Logging.actType.PwdSync, "jdoe", "jdoe@cloud", Logging.resType.Success);
            oLog.Log(Logging.actType.PwdSync, "asmith", "asmith@cloud", Logging.resType.Error, "bind failed");
            oLog.Close();

            string szText = File.ReadAllText(szFile);
            Assert.Contains("asmith\tasmith@cloud\tFail\tbind failed", szText);
            Assert.DoesNotContain("jdoe", szText);
        }

        [Fact]
        public void SuccessLevelLogWritesInformationEntriesAsInformation()
        {
            string szFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".log");
            Logging oLog = new Logging(szFile, Logging.logType.Success, "", "", "Default", false);
            oLog.Log(Logging.actType.UserMapping, "jdoe", "already mapped", Logging.resType.Information);
            oLog.Log(Logging.actType.UserMapping, "asmith", "new user", Logging.resType.Information, "no cloud match");
            oLog.Close();

            string szText = File.ReadAllText(szFile);
            Assert.Contains("jdoe\talready mapped\tInformation", szText);
            Assert.Contains("asmith\tnew user\tInformation\tno cloud match", szText);
            Assert.DoesNotContain("Fail", szText);
        }
    }
}
