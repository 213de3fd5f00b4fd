/*
 * Holds what the timeline needs to draw one Fiddler session as a bar: the session, its timers, the
 * bar's rectangle, and fields for pipe keys, reuse and close flags, timings, status, sizes, MIME
 * type and URI. CompareTo lets entries be sorted by session ID.
 */
using System;

using System.Drawing;
using System.Windows.Forms;

using Fiddler;

namespace Timeline
{
    /// <summary>
    /// Each session becomes a ChartEntry. Which is a bar in the Timeline.
    /// </summary>
    class ChartEntry : IComparable
    {
        public Session oSession;
        public SessionTimers Timers;
        public Rectangle oDisplayRect;

        public int iSessionID;
        public String sClientPipeKey;
        public String sServerPipeKey;
        public bool bWasClientSocketReused;
        public bool bWasServerSocketReused;
        public bool bWasClosed;
        public bool bWasBuffered;
        public bool bWasConditional;
        public long iStartMS;
        public long iTTFBMS;
        public long iFinishMS;
        public Int32 iResponseCode;
        public long iRequestByteCount;
        public long iResponseByteCount;
        public String sMIMEType;
        public string sURI;

        public int CompareTo(object obj)
        {
            ChartEntry oEntry = obj as ChartEntry;
            // The as-cast yields null for both a null argument and any other type, so either case
            // throws here.
            if (oEntry == null) throw new Exception("Cannot compare ChartEntry with non-ChartEntry");
            // Sorts ascending by session ID, for example session 3 before session 7.
            return this.iSessionID.CompareTo(oEntry.iSessionID);
        }

    }
}
