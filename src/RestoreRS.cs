/*
 * Finds the Excel disabled-items registry key for the current user and deletes the value that
 * names Risk Simulator, so Excel stops treating the add-in as disabled. GetCurrentExcelVersion
 * picks the key path from which Office version is installed on the machine. Main opens that key,
 * decodes each value, removes the first match and reports the outcome in a message box.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DALLEZO.RiskSim
{

    static class RestoreRS
    {

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            AppDomain currentDomain = AppDomain.CurrentDomain;
            // Any exception that escapes Main reaches this handler, which shows a generic error
            // box.
            currentDomain.UnhandledException += new UnhandledExceptionEventHandler(currentDomain_UnhandledException);

            RegistryKey key = null;
            try
            {
                // The key is opened writable because DeleteValue below needs write access.
                key = Registry.CurrentUser.OpenSubKey(GetCurrentExcelVersion(), true);
            }
            catch (System.Security.SecurityException)
            {
                MessageBox.Show("Unable to obtain permission to modify the registry. Please start Risk Simulator from Excel.",
                                    "Access Denied", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            catch (Exception)
            {
                // Any failure other than a security error is handled the same way as a missing
                // key, leading to the "not disabled" message.
                key = null;
            }
            if (key != null)
            {
                // This stays true unless a matching value is deleted, and it chooses which final
                // message is shown.
                bool bNotDisabled = true;
                string[] vals = key.GetValueNames();
                for (int i = 0; i < vals.Length; i++)
                {
                    byte[] vIn = (byte[])key.GetValue(vals[i]);
                    List<byte> vOut = new List<byte>();
                    // Removing the weird character.
                        for (int j = 0; j < vIn.Length; j++)
                            if (vIn[j] > 61)
                                vOut.Add(vIn[j]);
                    string sIn = System.Text.Encoding.ASCII.GetString(vOut.ToArray());
                    // The comparison is exact and case-sensitive on the filtered text.
                    if (sIn == "mscoreedllrisksimulator")
                    {
                        key.DeleteValue(vals[i]);
                        bNotDisabled = false;
                        MessageBox.Show("Risk Simulator has been restored to work properly. Please restart Excel.",
                                          "Risk Simulator", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        // The loop stops after the first match, so at most one value is removed
                        // per run.
                        break;
                    }
                }
                if (bNotDisabled)
                    MessageBox.Show("Risk Simulator has not been disabled.",
                                          "Risk Simulator", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
                MessageBox.Show("Risk Simulator has not been disabled.",
                                      "Risk Simulator", MessageBoxButtons.OK, MessageBoxIcon.Information);
            
            return;
        }

        static void currentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            MessageBox.Show("Error when restoring Risk Simulater",
                                  "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Determines which version of Excel is installed
        /// </summary>
        static string GetCurrentExcelVersion()
        {
            string versionPath = "";
            string[] excelKeys = { "SOFTWARE\\Microsoft\\Office\\10.0\\Excel",
                                    "SOFTWARE\\Microsoft\\Office\\11.0\\Excel",
                                    "SOFTWARE\\Microsoft\\Office\\12.0\\Excel"};
            string[] excelDisabled = {"Software\\Microsoft\\Office\\10.0\\Excel\\Resiliency\\DisabledItems",
                                        "Software\\Microsoft\\Office\\11.0\\Excel\\Resiliency\\DisabledItems",
                                        "Software\\Microsoft\\Office\\12.0\\Excel\\Resiliency\\DisabledItems"};

            RegistryKey key = null;
            // There is no break, so a later match overwrites an earlier one and the highest
            // installed version wins. If both 11.0 and 12.0 exist, the 12.0 path is returned.
            // Index i pairs the two arrays, so their entries must stay in the same order.
            for (int i = 0; i < excelKeys.Length; i++)
                {
                    key = Registry.LocalMachine.OpenSubKey(excelKeys[i]);
                    if (key != null)
                        versionPath = excelDisabled[i];
                }
            return versionPath;
        }

    }
}
