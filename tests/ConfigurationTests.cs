using System.IO;
using System.Linq;
using ObviNex;
using Xunit;

namespace HCdirSync.Tests
{
    /// <summary>
    /// The engine reads the one configuration the UI writes; the licence check stays refused.
    /// </summary>
    public class ConfigurationTests
    {
        [Fact]
        public void JobUsesTheInstanceConfigurationAndFailsCleanlyWithoutIt()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                // local directory, decrypted password, root and default sync group all come from the instance key
                Assert.Equal(3, new ADOperations(TestEnvironment.szLocalRoot, "Default").TotalSyncObjectsInAD());

                string szCloud = File.ReadAllText(Path.Combine(oEnv.szFolder, "ad", TestEnvironment.szCloudHost + ".json"));
                Assert.False(new ADOperations("", TestEnvironment.szLocalRoot, TestEnvironment.CloudPath, "NoSuchInstance", 0).ADUserCreateSync());
                Assert.Equal(szCloud, File.ReadAllText(Path.Combine(oEnv.szFolder, "ad", TestEnvironment.szCloudHost + ".json")));
            }
        }

        [Fact]
        public void SyncIsNotAllowedUnderTheRefusingLicence()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                Assert.False(new ADOperations(TestEnvironment.szLocalRoot, "Default").AllowSync(0));

                string szLog = File.ReadAllText(Directory.GetFiles(Path.Combine(oEnv.szFolder, "logs"), "ObbeLixLogging*").Single());
                Assert.Contains("Evaluation license has expired.", szLog);
            }
        }
    }
}
