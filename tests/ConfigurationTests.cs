using System.IO;
using System.Linq;
using ObviNex;
using Xunit;

namespace HCdirSync.Tests
{
    /// <summary>
    /// The engine runs only on an instance configuration; the licence check stays refused.
    /// </summary>
    public class ConfigurationTests
    {
        [Fact]
        public void JobWithoutAnInstanceConfigurationChangesNothing()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                ProcOperationsTests.SeedTombstonedLinkedUser(oEnv);

                new ADOperations("", TestEnvironment.szLocalRoot, TestEnvironment.CloudPath, "NoSuchInstance", 0).ADUserDeleteSync();

                Assert.False(ProcOperationsTests.CloudDeleted(oEnv, "John Doe"));
                // the attribute job too reports its failure, and does not throw
                Assert.False(new ADOperations("", TestEnvironment.szLocalRoot, TestEnvironment.CloudPath, "NoSuchInstance", 0).ADAttSyncEx());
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
