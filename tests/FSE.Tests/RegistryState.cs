/*
 * Gives tests a current-user registry key in a chosen state and restores it afterwards. Run
 * snapshots the key's values, deletes the whole key tree, and hands the body either a fresh empty
 * key or null. In a finally block it deletes the tree again and rebuilds the key from the
 * snapshot, but only when the key existed beforehand.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace FSE.Tests
{
    /// <summary>
    /// Runs a test body with a current-user key present (emptied) or absent, then puts the key's
    /// values back as they were.
    /// </summary>
    static class RegistryState
    {
        internal static void Run(string sKey, bool bPresent, Action<RegistryKey> body)
        {
            // This stays null when the key did not exist, which tells the finally block to leave
            // the key absent.
            Dictionary<string, object> dictOld = null;
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(sKey))
            {
                if (k != null)
                {
                    dictOld = new Dictionary<string, object>();
                    foreach (string sName in k.GetValueNames()) dictOld[sName] = k.GetValue(sName);
                }
            }
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(sKey, false);
                if (!bPresent) { body(null); return; }
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(sKey)) body(k);
            }
            finally
            {
                // Only the key's own values are rebuilt, because subkeys it held before are not
                // part of the snapshot.
                Registry.CurrentUser.DeleteSubKeyTree(sKey, false);
                if (dictOld != null)
                {
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(sKey))
                    {
                        foreach (KeyValuePair<string, object> kv in dictOld) k.SetValue(kv.Key, kv.Value);
                    }
                }
            }
        }
    }
}
