/*
 * Reads an HTTP request line from a message string using a cursor that moves forward only when a
 * regex matches. Every regex starts with \G, so it matches only at the current position m_nPos.
 * ReadString and SkipString advance the cursor past each match. HttpDecodeRequestLine chains these
 * reads: method token, one space, the rest of the line, then CRLF. It returns the path, or null as
 * soon as any step fails.
 */
using System;
using System.Text.RegularExpressions;

namespace Norvinix.Util
{
    internal class HttpRequestParser
    {
        public HttpRequestParser(string sMsg)
        {
            m_sMsg = sMsg;
        }

        public string ReadString(Regex regex)
        {
            // Because of \G the match must begin exactly at m_nPos; text matching later in the
            // string is ignored, and on failure the cursor stays put and null is returned.
            Match match = regex.Match(m_sMsg, m_nPos);
            string sRes = null;

            if (match.Success)
            {
                sRes = match.Value;
                m_nPos += match.Length;
            }

            return sRes;
        }

        /// <summary>
        /// Same cursor behaviour as ReadString; a null result passes through untouched, so trimming
        /// only applies to real matches.
        /// </summary>
        private string ReadCharstringItem(Regex regex, Boolean bTrim)
        {
            string sRes = ReadString(regex);

            if (sRes == null)
            {
                return sRes;
            }

            if (bTrim)
            {
                sRes = sRes.Trim();
            }

            return sRes;
        }

        private string ReadCharstringItem(Regex regex)
        {
            return ReadCharstringItem(regex, false);
        }

        /// <summary>
        /// Advances like ReadString but discards the text; the return value tells whether the
        /// cursor moved.
        /// </summary>
        public Boolean SkipString(Regex regex)
        {
            Match match = regex.Match(m_sMsg, m_nPos);
            Boolean bSuccess = match.Success;

            if (bSuccess)
            {
                m_nPos += match.Length;
            }

            return bSuccess;
        }

        /// <summary>
        /// Parse Http request line. Get path value
        /// </summary>
        /// <returns>Returns request path</returns>
        public string HttpDecodeRequestLine()
        {
            String sReqPath;
            string sReqProt;

            // method
            sReqPath = ReadCharstringItem(RGX_TOKEN);
            // The method token is only checked for presence here; sReqPath is overwritten with the
            // path further down.
            if (sReqPath == null)
            {
                return null;
            }

            // SP
            if (!SkipString(RGX_SP))
            {
                return null;
            }

            // path and protocol
            string sPathProt = ReadString(RGX_LINE_CONTENT_EX);

            // RGX_LINE_CONTENT_EX also accepts folded continuations (CRLF followed by a space or
            // tab), so a folded line is read as one; the terminating CRLF has no whitespace after
            // it and is left for the CRLF check.
            if (sPathProt == null)
            {
                return null;
            }
            sPathProt = sPathProt.Trim();

            // Folded continuations leave CR, LF and tab characters inside the text; removing them
            // joins the line back together.
            sPathProt = sPathProt.Replace("\r", "");
            sPathProt = sPathProt.Replace("\n", "");
            sPathProt = sPathProt.Replace("\t", "");

            // Splitting at the last space keeps a path with spaces whole: "/a b HTTP/1.1" gives
            // path "/a b" and protocol "HTTP/1.1"; a line with no space, such as "/a", returns
            // null.
            var index = sPathProt.LastIndexOf(' ');
            if (index <= 0)
            {
                return null;
            }

            sReqPath = sPathProt.Substring(0, index);
            sReqProt = sPathProt.Substring(index + 1);

            // CRLF
            if (!SkipString(RGX_CRLF))
            {
                return null;
            }

            // The path is returned only after the line's CRLF is consumed, which leaves m_nPos at
            // the start of the following line.
            return sReqPath;
        }

        private string m_sMsg;
        /// <summary>
        /// Index into m_sMsg where the next anchored match starts; begins at 0 and only grows.
        /// </summary>
        private int m_nPos;

        static readonly Regex RGX_TOKEN = new Regex(@"\G" + PATTERN_TOKEN);
        static readonly Regex RGX_SP = new Regex(@"\G[ ]");
        static readonly Regex RGX_CRLF = new Regex(@"\G[\r][\n]");
        static readonly Regex RGX_LWS = new Regex(@"\G" + PATTERN_LWS);
        static readonly Regex RGX_LINE_CONTENT = new Regex(@"\G[^\r\n]*");
        static readonly Regex RGX_LINE_CONTENT_EX = new Regex(@"\G([^\r\n]|" + PATTERN_LWS + ")*");

        /// <summary>
        /// Digits, ASCII letters and a set of punctuation characters written as hex escapes.
        /// </summary>
        private const string PATTERN_TOKEN_CHARS = @"0-9A-Za-z\x2D\x2E\x21\x25\x2A\x5F\x2B\x60\x27\x7E";
        private const string PATTERN_TOKEN = @"[" + PATTERN_TOKEN_CHARS + @"]+";
        /// <summary>
        /// An optional CRLF, possibly preceded by blanks, followed by at least one space, form
        /// feed, tab or vertical tab, i.e. a header line continuation.
        /// </summary>
        private const string PATTERN_LWS = "(([ \f\t\v]*\\r\\n)?[ \f\t\v]+)";
        private const string PATTERN_SWS = "(([ \f\t\v]*\\r\\n)?[ \f\t\v]+)*";
    }
}
