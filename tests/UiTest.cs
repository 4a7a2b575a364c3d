using System;
using System.Reflection;
using System.Threading;

namespace HCdirSync.Tests
{
    /// <summary>
    /// Helpers for the GalmeTec window tests (WinForms under Mono needs an X server: run the tests with xvfb-run).
    /// </summary>
    internal static class UiTest
    {
        public static T Field<T>(object oForm, string szName)
        {
            return (T)oForm.GetType().GetField(szName, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(oForm);
        }

        public static object Call(object oForm, string szMethod, params object[] aArgs)
        {
            return oForm.GetType().GetMethod(szMethod, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(oForm, aArgs);
        }

        // runs the job on an STA thread (as Program.Main does) and rethrows what it threw
        public static void OnStaThread(Action oJob)
        {
            Exception oError = null;
            Thread oThread = new Thread(() =>
            {
                try { oJob(); }
                catch (Exception e) { oError = e; }
            });
            oThread.SetApartmentState(ApartmentState.STA);
            oThread.Start();
            oThread.Join();
            if (oError != null)
                throw new Exception("UI job failed", oError);
        }
    }
}
