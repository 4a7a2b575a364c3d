using ObviNex;
using Xunit;

namespace HCdirSync.Tests
{
    /// <summary>
    /// Directory checks the configuration pages rest on, on the AD stand-in.
    /// </summary>
    public class DirectoryTests
    {
        [Fact]
        public void RootExistsOnlyWithTheRightPassword()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                ADOperations oOps = new ADOperations(TestEnvironment.szLocalRoot, "Default");
                Assert.True(oOps.CheckADRootExistence(TestEnvironment.szLocalAdmin, TestEnvironment.szLocalPassword, TestEnvironment.szLocalHost, TestEnvironment.szLocalRoot, 0));
                Assert.False(oOps.CheckADRootExistence(TestEnvironment.szLocalAdmin, "wrong", TestEnvironment.szLocalHost, TestEnvironment.szLocalRoot, 0));
                Assert.False(oOps.CheckADRootExistence(TestEnvironment.szLocalAdmin, TestEnvironment.szLocalPassword, TestEnvironment.szLocalHost, "OU=Missing,DC=local,DC=test", 0));
            }
        }
    }
}
