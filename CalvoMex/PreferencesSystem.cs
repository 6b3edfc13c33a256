/*
 * Registers Params as preferences in static tables keyed by "path/Id", and queues them until the
 * singleton's controllable list has been built. Persistent preferences are stored in a LiteDB
 * file, Prefs.db, in the parent folder of Application.dataPath. On registration, a stored document
 * restores the param's values; if no document exists, the param's current values are written
 * instead. Each later OnChanged of a persistent param upserts its BSON with a fresh _lastUsed
 * time. The database opens lazily through EnsureDatabase and is disposed when the singleton is
 * destroyed; the next call that needs it reopens it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using LiteDB;

namespace CalvoMex
{
    [AddComponentMenu("")]
    public class PreferencesSystem : ControllablesSet
    {
        public static PreferencesSystem singleton;

        /// <summary>
        /// Lets RegisterPreference return early when the same Param instance is registered a second
        /// time.
        /// </summary>
        static HashSet<Param> registeredPreferences = new HashSet<Param>();
        /// <summary>
        /// Records which params received the OnPreferenceChanged listener, so DeregisterPreference
        /// detaches it only from those.
        /// </summary>
        static HashSet<Param> persistentPreferences = new HashSet<Param>();
        /// <summary>
        /// Keyed by path + "/" + Param.Id; serves lookups and the duplicate-key check in
        /// RegisterPreference.
        /// </summary>
        static Dictionary<string, Param> preferenceIdToParam = new Dictionary<string, Param>();
        /// <summary>
        /// Holds params registered before the singleton's controllables exist; InitControllables
        /// drains it.
        /// </summary>
        static List<Param> needsRegistering = new List<Param>();
        static LiteDatabase database = null;
        static ILiteCollection<BsonDocument> prefsCol = null;

        protected bool controllablesWereInitialized = false; // Flag to track if the Controllables List was initialized

        /// <summary>
        /// The first call opens the file and collection. A later call reopens only the collection
        /// if the database is still open but the collection reference was cleared. A failed index
        /// creation is only logged, and the collection stays usable.
        /// </summary>
        static void EnsureDatabase() {
            if(database == null) {
                database = new LiteDatabase($"{System.IO.Directory.GetParent(Application.dataPath)}/Prefs.db");
                prefsCol = database.GetCollection("preferences");
                try { prefsCol.EnsureIndex("_lastUsed", false); }
                catch(Exception e) { Debug.LogError($"PreferencesSystem: failed to ensure index on preferences collection: {e}"); }
            }
            else if(prefsCol == null) {
                prefsCol = database.GetCollection("preferences");
            }
        }

        /// <summary>
        /// Rewrites the param's whole BSON under its PreferenceId as _id, so Upsert replaces the
        /// existing document. Exceptions are logged here, so a failed write does not propagate into
        /// whatever invoked OnChanged.
        /// </summary>
        private static void OnPreferenceChanged(Param param) {
            try {
                EnsureDatabase();
                BsonDocument doc = param.StoreBSON(null, true);
                if (doc != null) {
                    doc["_id"] = param.PreferenceId;
                    doc["_lastUsed"] = DateTime.UtcNow;
                    prefsCol.Upsert(doc);
                }
            }
            catch (Exception e) {
                Debug.LogError($"PreferencesSystem: failed to persist preference '{param?.PreferenceId}': {e}");
            }
        }

        /// <summary>
        /// Example: path "Camera" and id "Speed" look up the key "Camera/Speed"; an unknown key
        /// returns null.
        /// </summary>
        public static Param GetPreferenceByPathAndId(string path, string paramId) {
            string prefId = path + "/" + paramId;
            if(preferenceIdToParam.TryGetValue(prefId, out Param param))
                return param;

            return null;
        }

        public static void RegisterPreference(string path, Param param, bool persistent = true) {
            if (registeredPreferences.Contains(param))
                return;

            // Only the path forms the group, so params with the same Id under different paths get
            // distinct keys.
            string prefId = path; // To allow for the same name for difference object type
            string incomingPrefId = prefId + "/" + param.Id;
            // On a duplicate key the param is left untouched: it is not flagged, mapped, queued or
            // persisted.
            if(preferenceIdToParam.ContainsKey(incomingPrefId)) {
                Debug.LogError("PreferencesSystem: Attempted to register preference param with duplicate PreferenceId '" + incomingPrefId + "'");
                return;
            }
            param.IsPreference = true;
            registeredPreferences.Add(param);
            preferenceIdToParam[incomingPrefId] = param;
            param.GroupName = prefId;

            // Once the singleton has built its controllables the param joins it immediately;
            // before that it waits in needsRegistering.
            if (singleton != null && singleton.controllablesWereInitialized) {
                singleton.RegisterParam(param);
            }
            else {
                needsRegistering.Add(param);
            }

            if(persistent) {
                persistentPreferences.Add(param);
                try {
                    EnsureDatabase();
                    // A missing document means a first registration, so the current values become
                    // the stored defaults.
                    BsonDocument doc = prefsCol.FindById(param.PreferenceId);
                    if (doc == null) {
                        doc = param.StoreBSON(null, true);
                        if (doc != null) {
                            doc["_id"] = param.PreferenceId;
                            doc["_lastUsed"] = DateTime.UtcNow;
                            prefsCol.Upsert(doc);
                        }
                        else {
                            Debug.LogWarning("PreferencesSystem: preference '" + param.PreferenceId + "' returned null BSON on store");
                        }
                    }
                    else {
                        // An existing entry has its _lastUsed refreshed before its values are
                        // applied to the param.
                        doc["_lastUsed"] = DateTime.UtcNow;
                        prefsCol.Update(doc);
                        // Restore existing preference values if available
                        try {
                            param.RestoreFromBSON(doc);
                        }
                        catch (Exception ex) {
                            // An entry that cannot be restored is overwritten with the param's
                            // current values rather than kept.
                            Debug.LogWarning($"PreferencesSystem: failed to restore preference '{param.PreferenceId}', replacing stored entry: {ex}");
                            doc = param.StoreBSON(null, true);
                            if (doc != null) {
                                doc["_id"] = param.PreferenceId;
                                doc["_lastUsed"] = DateTime.UtcNow;
                                prefsCol.Upsert(doc);
                            }
                            else {
                                Debug.LogWarning("PreferencesSystem: preference '" + param.PreferenceId + "' returned null BSON on store");
                            }
                        }
                    }
                    // The listener is attached after the stored values are applied, so the restore
                    // itself does not pass through OnPreferenceChanged. If an earlier step throws,
                    // no listener is attached, but the param stays in persistentPreferences.
                    param.OnChanged.AddListener(OnPreferenceChanged);
                }
                catch (Exception e) {
                    Debug.LogError($"PreferencesSystem: failed to register preference '{param?.PreferenceId}': {e}");
                }
            }
        }

        public static void DeregisterPreference(Param param) {
            registeredPreferences.Remove(param);

            // The key is rebuilt from GroupName, which RegisterPreference set to the path. It is
            // removed only if it still maps to this exact param, so another param holding that key
            // is kept. The stored database document is not deleted.
            string prefId = param.GroupName + "/" + param.Id;
            if (preferenceIdToParam.TryGetValue(prefId, out Param registered) && registered == param)
                preferenceIdToParam.Remove(prefId);

            // Without a singleton the param can only be in the pending queue, so it is removed
            // from there.
            if (singleton != null)
                singleton.DeregisterParam(param);
            else
                needsRegistering.Remove(param);

            if(persistentPreferences.Contains(param)) {
                param.OnChanged.RemoveListener(OnPreferenceChanged);
                persistentPreferences.Remove(param);
            }
        }

        public static void PrintAllPreferences() {
            try {
                EnsureDatabase();
                var all = prefsCol.FindAll();
                Debug.Log($"PreferencesSystem: found {prefsCol.Count()} stored preferences:");
                foreach (var doc in all) {
                    Debug.Log(doc.ToString());
                }
            }
            catch (Exception e) {
                Debug.LogError($"PreferencesSystem: failed to print entries: {e}");
            }
        }


        /// <summary>
        /// The flag is set first, so any RegisterPreference call after this goes straight to
        /// RegisterParam. Queued params become the initial list and the queue is emptied.
        /// </summary>
        protected override List<Controllable> InitControllables() {
            controllablesWereInitialized = true;
            List<Controllable> list = new List<Controllable>();
            if(needsRegistering != null) {
                foreach(var item in needsRegistering) {
                    list.Add(item);
                }
                needsRegistering.Clear();
            }
            return list;
        }

        public override void Awake() {
            if (!awakeCalled) {
                // The singleton is assigned before base.Awake runs. The awakeCalled guard makes
                // repeated Awake calls do nothing.
                singleton = this;
                base.Awake(); 
                EnsureDatabase();
            }
        }

        protected override void OnDestroy() {
            base.OnDestroy();
            singleton = null;
            // Both fields are cleared, so EnsureDatabase opens a fresh connection if preferences
            // are touched after destruction.
            if (database != null) {
                database.Dispose();
                database = null;
                prefsCol = null;
            }
        }

    }
}
