// Stand-in for outside code: the host program's engine record of when each step of a session
// happened, with every read from the server and its byte count.
using System;
using System.Collections.Generic;

namespace Fiddler
{
    public class SessionTimers
    {
        public DateTime ClientBeginRequest;
        public DateTime FiddlerBeginRequest;
        public DateTime ServerBeginResponse;
        public DateTime FiddlerGotResponseHeaders;
        public DateTime ServerDoneResponse;
        public DateTime ClientDoneResponse;

        public NetTimestamps ServerReads = new NetTimestamps();

        public class NetTimestamps
        {
            private readonly List<NetTimestamp> listReads = new List<NetTimestamp>();

            public class NetTimestamp
            {
                /// <summary>When the read ended, in milliseconds.</summary>
                public long tsRead;

                public int cbRead;
            }

            public int Count
            {
                get { lock (listReads) return listReads.Count; }
            }

            /// <summary>Records a read of cbRead bytes that ended now.</summary>
            internal void AddRead(int cbRead)
            {
                lock (listReads) listReads.Add(new NetTimestamp { tsRead = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond, cbRead = cbRead });
            }

            /// <summary>Reads within iFoldMilliseconds of a group's first read are summed into it.</summary>
            public NetTimestamp[] ToFoldedArray(int iFoldMilliseconds)
            {
                List<NetTimestamp> listFolded = new List<NetTimestamp>();
                lock (listReads)
                {
                    foreach (NetTimestamp oRead in listReads)
                    {
                        NetTimestamp oLast = listFolded.Count == 0 ? null : listFolded[listFolded.Count - 1];
                        if (oLast != null && oRead.tsRead - oLast.tsRead <= iFoldMilliseconds) oLast.cbRead += oRead.cbRead;
                        else listFolded.Add(new NetTimestamp { tsRead = oRead.tsRead, cbRead = oRead.cbRead });
                    }
                }
                return listFolded.ToArray();
            }
        }
    }
}
