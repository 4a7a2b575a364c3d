using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace HCdirSync.Tests
{
    // GalmeTec's main window starts on the Default instance (WinForms under Mono needs an X server: run the tests with
    // xvfb-run); reading a saved configuration stops at the hidden lookup of LoadConfigurations (Form1.3.cs).
    public class GalmeTecStartTests
    {
        [Fact]
        public void MainWindowStartsWithoutAConfiguration()
        {
            using (new TestEnvironment())
            {
                Registry.LocalMachine.DeleteSubKeyTree(TestEnvironment.szProductKey + @"\Default");
                UiTest.OnStaThread(() =>
                {
                    using (GalmeTec.Form1 oForm = new GalmeTec.Form1())
                    {
                        Assert.Null(UiTest.Field<ObviNex.RegistryValues>(oForm, "oRegVal"));
                        Assert.Equal("", UiTest.Field<TextBox>(oForm, "LocalDomain").Text);
                        Assert.Empty(UiTest.Field<ListView>(oForm, "ListLocalAD").Items);
                    }
                });
            }
        }
    }
}
