// Stand-in for the host program's session list: a ListView with one row per session, and columns
// that add-ins bind to their own text getters.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Fiddler
{
    public class SessionListView : ListView
    {
        private readonly List<KeyValuePair<ColumnHeader, Func<Session, string>>> listBoundColumns = new List<KeyValuePair<ColumnHeader, Func<Session, string>>>();

        [CodeDescription("Column text getters by column name, for columns that may be bound later.")]
        public Dictionary<string, Func<Session, string>> customColumnDefinitions = new Dictionary<string, Func<Session, string>>();

        public SessionListView()
        {
            View = View.Details;
            FullRowSelect = true;
            HideSelection = false;
            AllowColumnReorder = true;
            // Five columns only; Fiddler's list also has Protocol, Caching, Content-Type, Process,
            // Comments and Custom by default, so the column indexes here differ from Fiddler's.
            Columns.Add("#", 45);
            Columns.Add("Result", 50);
            Columns.Add("Host", 120);
            Columns.Add("URL", 300);
            Columns.Add("Body", 60, HorizontalAlignment.Right);
        }

        [CodeDescription("Adds a column shown at position iOrder whose cells come from fnGetter.")]
        public void AddBoundColumn(string sTitle, int iOrder, int iWidth, Func<Session, string> fnGetter)
        {
            ColumnHeader oColumn = Columns.Add(sTitle, iWidth);
            oColumn.DisplayIndex = Math.Max(0, Math.Min(iOrder, Columns.Count - 1));
            listBoundColumns.Add(new KeyValuePair<ColumnHeader, Func<Session, string>>(oColumn, fnGetter));
            foreach (ListViewItem oItem in Items)
            {
                FillRow(oItem, oItem.Tag as Session);
            }
        }

        /// <summary>Writes the session's cells into its row, bound columns included.</summary>
        internal void FillRow(ListViewItem oItem, Session oS)
        {
            List<string> listCells = new List<string>();
            listCells.Add(oS.id.ToString());
            listCells.Add(oS.oResponse.headers != null ? oS.oResponse.headers.HTTPResponseCode.ToString() : "-");
            listCells.Add(oS.host);
            listCells.Add(oS.fullUrl);
            listCells.Add(oS.responseBodyBytes == null ? "-" : oS.responseBodyBytes.Length.ToString());
            foreach (KeyValuePair<ColumnHeader, Func<Session, string>> oBound in listBoundColumns)
            {
                string sText;
                try
                {
                    sText = oBound.Value(oS);
                }
                catch (Exception eX)
                {
                    sText = eX.Message;
                }
                listCells.Add(sText ?? string.Empty);
            }
            oItem.Text = listCells[0];
            for (int ix = 1; ix < listCells.Count; ix++)
            {
                if (ix < oItem.SubItems.Count) oItem.SubItems[ix].Text = listCells[ix];
                else oItem.SubItems.Add(listCells[ix]);
            }
        }
    }
}
