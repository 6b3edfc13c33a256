using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace CalvoMex
{
    /// <summary>
    /// Hands out strings that are unique among those currently assigned; ReleaseUid makes one
    /// available again.
    /// </summary>
    public static class UidController
    {
        static HashSet<string> assignedUids = new HashSet<string>();

        public static string GetUid(string requested) {
            string trimmedRequest = requested;
            // When taken, a trailing "_digits" suffix is stripped first. If that base is free it
            // is returned as is. Otherwise "_0", "_1", … are appended to the base until one is
            // free, e.g. "box" taken gives "box_0".
            if (assignedUids.Contains(trimmedRequest)) {
                string baseUid = Regex.Replace(requested, @"_\d+$", "");
                trimmedRequest = baseUid;
                int appendedUidIndex = 0;
                while (assignedUids.Contains(trimmedRequest)) { // Get a new unique name by attaching suffix
                    trimmedRequest = baseUid + "_" + appendedUidIndex;
                    appendedUidIndex++;
                }
                assignedUids.Add(trimmedRequest);
            }
            else {
                assignedUids.Add(trimmedRequest);
            }
            return trimmedRequest;
        }

        public static bool ReleaseUid(string uid)
        {
            // Null or empty is never treated as assigned.
            if (string.IsNullOrEmpty(uid))
                return false;
            return assignedUids.Remove(uid);
        }
    }
}
