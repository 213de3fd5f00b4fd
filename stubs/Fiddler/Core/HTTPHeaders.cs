// Stand-in for outside code: the host program's engine classes for HTTP request and response
// headers (a start line plus an ordered list of name/value pairs).
using System;
using System.Collections.Generic;
using System.Text;

namespace Fiddler
{
    internal class HTTPHeaderItem
    {
        public string Name;
        public string Value;
    }

    public abstract class HTTPHeaders
    {
        private readonly List<HTTPHeaderItem> storage = new List<HTTPHeaderItem>();

        [CodeDescription("Protocol version, such as HTTP/1.1.")]
        public string HTTPVersion = "HTTP/1.1";

        private HTTPHeaderItem Find(string sName)
        {
            return storage.Find(oItem => string.Equals(oItem.Name, sName, StringComparison.OrdinalIgnoreCase));
        }

        [CodeDescription("Value of the named header; empty when there is none.")]
        public string this[string sHeaderName]
        {
            get
            {
                HTTPHeaderItem oItem = Find(sHeaderName);
                return oItem == null ? string.Empty : oItem.Value;
            }
            set
            {
                HTTPHeaderItem oItem = Find(sHeaderName);
                if (oItem == null) Add(sHeaderName, value); else oItem.Value = value;
            }
        }

        [CodeDescription("Adds a header at the end.")]
        public void Add(string sName, string sValue)
        {
            storage.Add(new HTTPHeaderItem { Name = sName, Value = sValue });
        }

        /// <summary>
        /// Internal in this stub, while the host's header class makes Remove public for add-ins;
        /// here as there, every header of that name goes, whatever its case.
        /// </summary>
        internal void Remove(string sName)
        {
            storage.RemoveAll(oItem => string.Equals(oItem.Name, sName, StringComparison.OrdinalIgnoreCase));
        }

        [CodeDescription("True when a header of that name is present.")]
        public bool Exists(string sHeaderName)
        {
            return Find(sHeaderName) != null;
        }

        [CodeDescription("True when the named header contains sHeaderValue.")]
        public bool ExistsAndContains(string sHeaderName, string sHeaderValue)
        {
            return storage.Exists(oItem => string.Equals(oItem.Name, sHeaderName, StringComparison.OrdinalIgnoreCase)
                && oItem.Value.IndexOf(sHeaderValue, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        [CodeDescription("Size of the headers in bytes.")]
        public long ByteCount()
        {
            return CONFIG.oHeaderEncoding.GetByteCount(ToString(true, true));
        }

        [CodeDescription("Replaces start line and headers with those parsed from the text.")]
        public bool AssignFromString(string sHeaders)
        {
            if (sHeaders == null) return false;
            string[] arrLines = sHeaders.Replace("\r\n", "\n").Split('\n');
            if (arrLines.Length < 1 || !ParseStartLine(arrLines[0].Trim())) return false;
            storage.Clear();
            for (int i = 1; i < arrLines.Length; i++)
            {
                string sLine = arrLines[i];
                if (sLine.Length == 0) break;
                int iColon = sLine.IndexOf(':');
                if (iColon < 1) continue;
                Add(sLine.Substring(0, iColon).Trim(), sLine.Substring(iColon + 1).Trim());
            }
            return true;
        }

        protected abstract bool ParseStartLine(string sLine);

        protected abstract string StartLine(bool bFullUrl);

        internal string ToString(bool bStartLine, bool bEmptyLine, bool bFullUrl = false)
        {
            StringBuilder sb = new StringBuilder();
            if (bStartLine) sb.Append(StartLine(bFullUrl)).Append("\r\n");
            foreach (HTTPHeaderItem oItem in storage) sb.Append(oItem.Name).Append(": ").Append(oItem.Value).Append("\r\n");
            if (bEmptyLine) sb.Append("\r\n");
            return sb.ToString();
        }

        [CodeDescription("Headers as text, one per line.")]
        public override string ToString()
        {
            return ToString(false, false);
        }
    }

    public class HTTPRequestHeaders : HTTPHeaders
    {
        [CodeDescription("Request method, such as GET.")]
        public string HTTPMethod = "GET";

        /// <summary>
        /// RequestPath and UriScheme are internal in this stub, while the host's request header
        /// class exposes both publicly for add-ins to read and set.
        /// </summary>
        internal string RequestPath = "/";

        internal string UriScheme = "http";

        protected override bool ParseStartLine(string sLine)
        {
            string[] arrParts = sLine.Split(' ');
            if (arrParts.Length < 2) return false;
            HTTPMethod = arrParts[0];
            RequestPath = arrParts[1];
            if (RequestPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) UriScheme = "https";
            HTTPVersion = arrParts.Length > 2 ? arrParts[2] : "HTTP/0.9";
            return true;
        }

        protected override string StartLine(bool bFullUrl)
        {
            string sPath = RequestPath;
            if (bFullUrl && sPath.StartsWith("/")) sPath = UriScheme + "://" + this["Host"] + sPath;
            return HTTPMethod + " " + sPath + " " + HTTPVersion;
        }

        [CodeDescription("The headers as bytes.")]
        public byte[] ToByteArray(bool bPrependVerbLine, bool bAppendEmptyLine, bool bIncludeProtocolAndHostInPath)
        {
            return CONFIG.oHeaderEncoding.GetBytes(ToString(bPrependVerbLine, bAppendEmptyLine, bIncludeProtocolAndHostInPath));
        }
    }

    public class HTTPResponseHeaders : HTTPHeaders
    {
        [CodeDescription("Status code, such as 200.")]
        public int HTTPResponseCode;

        internal string StatusDescription = string.Empty;

        protected override bool ParseStartLine(string sLine)
        {
            string[] arrParts = sLine.Split(new char[] { ' ' }, 3);
            int iCode;
            if (arrParts.Length < 2 || !int.TryParse(arrParts[1], out iCode)) return false;
            HTTPVersion = arrParts[0];
            HTTPResponseCode = iCode;
            StatusDescription = arrParts.Length > 2 ? arrParts[2] : string.Empty;
            return true;
        }

        protected override string StartLine(bool bFullUrl)
        {
            return (HTTPVersion + " " + HTTPResponseCode + " " + StatusDescription).Trim();
        }

        [CodeDescription("The headers as bytes.")]
        public byte[] ToByteArray(bool bPrependStatusLine, bool bAppendEmptyLine)
        {
            return CONFIG.oHeaderEncoding.GetBytes(ToString(bPrependStatusLine, bAppendEmptyLine));
        }
    }
}
