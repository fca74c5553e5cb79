using System;
using System.Collections.Generic;
using System.Linq;

namespace SelbeRia.Helpers
{
    public static class VersionHelper
    {
        /// <summary>
        /// This method checks whether a version string is at least
        /// the expected version
        /// </summary>
        /// <param name="vOriginal">a version string</param>
        /// <param name="vExpected">the minimum expected version string</param>
        public static bool IsOK(string vOriginal, string vExpected)
        {
            // The first argument passes when it is equal to or newer than the second; for example,
            // "10.2" against "10.1.5" gives 1, so the check returns true.
            return vOriginal != null && CompareVersions(vOriginal, vExpected) >= 0;
        }

        /// <summary>
        /// This method compares two dotted version strings part by part
        /// and returns 1, -1 or 0 when the first is greater, smaller or equal
        /// </summary>
        public static int CompareVersions(string va, string vb)
        {
            int result = 0;

            try
            {
                List<String> first = va.Split(@".".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList();
                List<String> second = vb.Split(@".".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList();

                // Padding the shorter list with "0" makes "1.2" compare equal to "1.2.0".
                while (second.Count < first.Count)
                {
                    second.Add(@"0");
                }

                while (first.Count < second.Count)
                {
                    first.Add(@"0");
                }

                for (int i = 0; i < first.Count; i++)
                {
                    int firstval;
                    int secondval;

                    // A part compares by its leading digits, so "2-beta" counts as 2. A part with
                    // no leading digits stops the loop and keeps the result decided so far, which
                    // is 0 when no earlier part differed. So "1.x" against "1.5" compares as equal.
                    if (!Int32.TryParse(new string(first[i].TakeWhile(char.IsDigit).ToArray()), out firstval))
                    {
                        break;
                    }

                    if (!Int32.TryParse(new string(second[i].TakeWhile(char.IsDigit).ToArray()), out secondval))
                    {
                        break;
                    }

                    if (firstval > secondval)
                    {
                        result = 1;
                        break;
                    }
                    else if (firstval < secondval)
                    {
                        result = -1;
                        break;
                    }
                }
            }
            catch (Exception)
            {
                //ignore
            }

            return result;
        }
    }
}
