using System.Collections.Generic;
using System.Text.RegularExpressions;
using UltimateUtilities;
using UnityEngine;

namespace CalvoMex
{
    /// <summary>
    /// Provides universally unique identifiers for all objects allowing to differentiate and reference among them.
    /// </summary>
    public static class UidController
    {
        #region Static Fields
        /// <summary>
        /// The set of universally unique identifiers that have already been assigned to objects.
        /// </summary>
        private static HashSet<string> assignedUids = new HashSet<string>();
        #endregion

        #region Public Methods
        /// <summary>
        /// Retrieves a universally unique identifier given a requested uid.
        /// </summary>
        /// <param name="requested">The requested uid, which may be tweaked to to successfully provide and
        /// assign a non pre-used uid.</param>
        /// <returns>A universally unique identifier assigned to the provided request that is garanteed to
        /// be not duplicated with any other uid.</returns>
        public static string GetUid(string requested)
        {
            // Create the uid to return from the given request.
            string uid = requested;

            // Check if the requested uid has already been assigned.
            if (assignedUids.Contains(uid) == true)
            {
                // Remove the '_i', if any, from the end of the requested uid.
                string baseUid = Regex.Replace(requested, @"_\d+$", "");
                // Retrying starts from the base without any numeric suffix, so asking again for
                // "item_3" when it is taken gives "item" if free, otherwise "item_0", "item_1" and
                // so on, not "item_4".
                uid = baseUid;

                // Store the gradual index.
                int i = 0;

                // Go through the set of assigned uids while the uid is already assigned.
                while (assignedUids.Contains(uid) == true)
                {
                    // Add the index to the uid.
                    uid = baseUid + "_" + i;

                    // Increase the index.
                    i++;
                }

                // Assign the adapted uid.
                assignedUids.Add(uid);
            }
            // Otherwise
            else
            {
                // Assign the requested uid.
                assignedUids.Add(uid);
            }

            // Return the final uid.
            return uid;
        }

        /// <summary>
        /// Releases a provided unusable universally unique identifier making it available.
        /// </summary>
        /// <param name="uid">The unusable unique identifier to release.</param>
        /// <returns>Whether the provided uid has been effectively released or not.</returns>
        public static bool ReleaseUid(string uid)
        {
            // Make sure the uid is valid.
            if (string.IsNullOrEmpty(uid))
            {
                // Return that the uid is invalid.
                return false;
            }

            // Release the uid.
            return assignedUids.Remove(uid);
        }
        #endregion
    }
}
