/*
 * Seeds registry records of disabled add-ins under the current user, runs the RestoreRS program's
 * private static Main by reflection, then reads back which record names remain. While Main runs, a
 * timer closes each open form and appends its caption to a shared list. Each test checks both the
 * remaining names and the captions collected during its own call to Run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace DALLEZO.RiskSim.Tests
{

    public class RestoreRSTests
    {
        const string DisabledItems = "Software\\Microsoft\\Office\\11.0\\Excel\\Resiliency\\DisabledItems";

        /// <summary>
        /// xUnit builds a new instance for each test, so this list holds only the captions from
        /// that test's Run.
        /// </summary>
        List<string> captions = new List<string>();

        /// <summary>
        /// Excel's record of a disabled add-in: type, byte lengths of path and name, then both in UTF-16.
        /// </summary>
        static byte[] Record(string name)
        {
            // The trailing null is encoded as well, so the lengths include it: 12 characters
            // become 24 bytes.
            byte[] path = Encoding.Unicode.GetBytes("mscoree.dll\0");
            byte[] addin = Encoding.Unicode.GetBytes(name + "\0");
            return BitConverter.GetBytes(1).Concat(BitConverter.GetBytes(path.Length))
                .Concat(BitConverter.GetBytes(addin.Length)).Concat(path).Concat(addin).ToArray();
        }

        /// <summary>
        /// Runs the program with Excel 10.0 and 11.0 installed and the given records disabled,
        /// closing and noting each message box; returns the records left.
        /// </summary>
        string[] Run(params string[] addins)
        {
            Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Office\\10.0\\Excel").Close();
            Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Office\\11.0\\Excel").Close();
            // Deleting the tree first stops records from an earlier run reaching the names read
            // back; false means no error if the key is absent.
            Registry.CurrentUser.DeleteSubKeyTree(DisabledItems, false);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(DisabledItems))
                for (int i = 0; i < addins.Length; i++)
                    key.SetValue(addins[i], Record(addins[i]), RegistryValueKind.Binary);

            // A Forms timer ticks through the message loop that a modal window pumps, so it can
            // close windows that would otherwise block Main.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                // The list is copied first because closing a form removes it from OpenForms during
                // the loop.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    captions.Add(form.Text);
                    form.Close();
                }
            };
            timer.Start();
            Assembly.Load("RestoreRS").GetType("DALLEZO.RiskSim.RestoreRS")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            timer.Stop();

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(DisabledItems))
                return key.GetValueNames();
        }

        [Fact]
        public void RestoresRiskSimulatorAndKeepsOtherAddIns()
        {
            Assert.Equal(new[] { "otheraddin" }, Run("risksimulator", "otheraddin"));
            Assert.Equal(new[] { "Risk Simulator" }, captions);
        }

        [Fact]
        public void LeavesListAloneWhenRiskSimulatorIsNotDisabled()
        {
            Assert.Equal(new[] { "otheraddin" }, Run("otheraddin"));
            // A window with this caption appears even when there is nothing to restore.
            Assert.Equal(new[] { "Risk Simulator" }, captions);
        }
    }
}
