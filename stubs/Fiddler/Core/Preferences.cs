// Stand-in for outside code: the host program's engine preference store, kept in memory only.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Fiddler
{
    public class PrefChangeEventArgs : EventArgs
    {
        public PrefChangeEventArgs(string prefName)
        {
            PrefName = prefName;
        }

        public string PrefName { get; private set; }
    }

    public class PreferenceBag
    {
        private readonly Dictionary<string, string> dictPrefs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Tuple<string, EventHandler<PrefChangeEventArgs>>> listWatchers = new List<Tuple<string, EventHandler<PrefChangeEventArgs>>>();

        public string GetStringPref(string sPrefName, string sDefault)
        {
            string sValue;
            lock (dictPrefs) return dictPrefs.TryGetValue(sPrefName, out sValue) ? sValue : sDefault;
        }

        public int GetInt32Pref(string sPrefName, int iDefault)
        {
            int iValue;
            return int.TryParse(GetStringPref(sPrefName, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out iValue) ? iValue : iDefault;
        }

        public bool GetBoolPref(string sPrefName, bool bDefault)
        {
            bool bValue;
            return bool.TryParse(GetStringPref(sPrefName, null), out bValue) ? bValue : bDefault;
        }

        public void SetBoolPref(string sPrefName, bool bValue)
        {
            SetStringPref(sPrefName, bValue.ToString());
        }

        /// <summary>Sets the pref (null removes it) and tells the watchers of a matching prefix when it changed.</summary>
        public void SetStringPref(string sPrefName, string sValue)
        {
            Tuple<string, EventHandler<PrefChangeEventArgs>>[] arrWatchers;
            lock (dictPrefs)
            {
                if (GetStringPref(sPrefName, null) == sValue) return;
                if (sValue == null) dictPrefs.Remove(sPrefName); else dictPrefs[sPrefName] = sValue;
                arrWatchers = listWatchers.ToArray();
            }
            foreach (var oWatcher in arrWatchers)
            {
                if (sPrefName.StartsWith(oWatcher.Item1, StringComparison.OrdinalIgnoreCase)) oWatcher.Item2(this, new PrefChangeEventArgs(sPrefName));
            }
        }

        /// <summary>
        /// FiddlerCore's AddWatcher returns a PrefWatcher that can later be passed to
        /// RemoveWatcher. This stub returns nothing, so a watcher can never be removed.
        /// </summary>
        public void AddWatcher(string sPrefixFilter, EventHandler<PrefChangeEventArgs> oHandler)
        {
            lock (dictPrefs) listWatchers.Add(Tuple.Create(sPrefixFilter, oHandler));
        }
    }
}
