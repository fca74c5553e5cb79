/*
 * Converts between DateTime and millisecond Unix time, formats UTC timestamps as text, and tests
 * whether a time of day falls inside one or more "HH:mm-HH:mm" windows. Every converter measures
 * from the shared UTC epoch field. MatchInterval splits the window list, parses each start and end
 * into hours and minutes, and stops at the first window that contains the given time.
 */
using System;
using System.Linq;

namespace SelbeRia
{
    public static class DateTimeExt
    {

        /// <summary>
        /// Every millisecond value here counts from the Unix epoch, 1970-01-01 UTC.
        /// </summary>
        private static DateTime _Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// 將時間轉為 GMT 的 Unix Time
        /// </summary>
        public static long ToUnixUTCTime(this DateTime d)
        {
            // The cast truncates fractional milliseconds, so 1.9 ms becomes 1.
            return (long)d.ToUniversalTime().Subtract(_Epoch).TotalMilliseconds;
        }
        /// <summary>
        /// 將時間轉為 Local Time 的  Unix Time
        /// </summary>
        public static long ToUnixTime(this DateTime d)
        {
            // Subtract ignores Kind, so this counts local wall-clock time from the epoch: in
            // UTC+8, 1970-01-01 08:00 local gives 28,800,000 rather than the 0 that ToUnixUTCTime
            // returns.
            return (long)d.ToLocalTime().Subtract(_Epoch).TotalMilliseconds;
        }
        /// <summary>
        /// 將來源為 Unix Time GMT 的  Long 轉為 Local Time DateTime
        /// <para>由於來源已是 GMT (以 1970-01-01 為起始)，故此處不用再次從 GMT 轉為 LocalTime</para>
        /// </summary>
        public static DateTime FromUnixUTCToLocal(this long value)
        {
            // AddMilliseconds keeps the Utc kind, so ToLocalTime shifts to the local clock: 0 in
            // UTC+8 gives 1970-01-01 08:00.
            return _Epoch.AddMilliseconds(value).ToLocalTime();
        }
        /// <summary>
        /// 將來源為  Unix Time GMT 的  Long 轉為 DateTime GMT
        /// </summary>
        public static DateTime FromUnixUTCToUTC(this long value)
        {
            // The result keeps Kind Utc from the epoch field.
            return _Epoch.AddMilliseconds(value);
        }
        /// <returns>
        /// 例如  2015-12-02T08:34:05.466Z
        /// </returns>
        public static string ToJSONTime(this DateTime d)
        {
            // FFF omits trailing zeros, so 466 ms prints as .466 and 500 ms as .5.
            return d.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.FFFZ");
        }

        /// <param name="intervalstring">
        /// intervalstring 格式為
        /// HH:mm-HH:mm
        /// 若包含多時段請用 , 分隔
        /// intervalstring 的時間範圍為 system timezone
        /// </param>
        public static bool MatchInterval(this DateTime now, string intervalstring)
        {
            bool result = false;
            // Null, blank, and any text lacking both a '-' and a ':' are rejected before any
            // parsing.
            if (intervalstring == null) return false;
            if (intervalstring.Trim() == string.Empty) return false;
            if (!intervalstring.Contains("-")) return false;
            if (!intervalstring.Contains(":")) return false;
            string[] intervals = null;

            if (intervalstring.Contains(","))
            {
                // Empty pieces, such as the one after a trailing comma in "08:00-09:00,", are
                // dropped.
                intervals = intervalstring.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
            }
            else
            {
                intervals = new string[] { intervalstring.Trim() };
            }

            foreach (var interval in intervals)
            {
                string start = null;
                int sh = 0;
                int sm = 0;

                string end = null;
                int eh = 0;
                int em = 0;
                bool bstart = false;
                bool bend = false;
                if (interval.Contains("-"))
                {
                    // "22:30-02:15" splits into "22:30" and "02:15"; with more than one '-', only
                    // the first two parts are used.
                    string[] se = interval.Split("-".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
                    if (se.Length > 1)
                    {
                        start = se[0];
                        end = se[1];
                    }

                    if (start != null)
                    {
                        if (start.Contains(":"))
                        {
                            string[] hm = start.Split(":".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
                            bool toInt_h = false;
                            bool toInt_m = false;
                            if (hm.Length > 1)
                            {
                                // Only the first two ':' parts are read, and any integer is
                                // accepted for hours and minutes.
                                toInt_h = int.TryParse(hm[0], out sh);
                                toInt_m = int.TryParse(hm[1], out sm);
                            }
                            if (toInt_h && toInt_m)
                            {
                                bstart = true;
                            }
                        }

                    }

                    if (end != null)
                    {
                        if (end.Contains(":"))
                        {
                            string[] hm = end.Split(":".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
                            bool toInt_h = false;
                            bool toInt_m = false;
                            if (hm.Length > 1)
                            {
                                toInt_h = int.TryParse(hm[0], out eh);
                                toInt_m = int.TryParse(hm[1], out em);
                            }

                            if (toInt_h && toInt_m)
                            {
                                bend = true;
                            }
                        }
                    }



                    // A window whose start and end text are identical, such as "08:00-08:00",
                    // never matches.
                    if (bstart && bend && start != end)
                    {
                        var shift = 0;
                        if (sh != 0)
                        {
                            // Example: for "22:30-02:15" shift is 2, the end becomes
                            // (2+2)%24*60+15 = 255 and 23:00 becomes 60, giving 30 <= 60 < 255, a
                            // match.
                            shift = 24 - sh;
                        }
                        // After the shift the start always sits at hour 0, so only its minutes
                        // remain: "09:15-17:00" gives shift 15, start 15, end (17+15)%24*60 = 480,
                        // and 12:00 maps to 180, a match.
                        var inttime = sm;

                        var to = ((eh + shift) % 24) * 60 + em;
                        var nowt = ((now.Hour + shift) % 24) * 60 + now.Minute;
                        // Start is inclusive and end exclusive, and seconds are ignored:
                        // "09:00-10:00" maps 09:00 to 0 and 10:00 to 60, so 09:00 matches and
                        // 10:00 does not.
                        result = inttime <= nowt && nowt < to;
                    }
                }
                // A window that fails to parse leaves result false, and the loop moves on to the
                // next one.
                if (result)
                {
                    break;
                }

            }
            return result;
        }
    }

}
