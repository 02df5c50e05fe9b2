/*
 * Caches one Database per path and credential under a "path@credential" key, creating it on first
 * request and announcing it through DatabaseLoaded. Entries can be dropped per credential or per
 * instance, and GetDatabases lists a credential's entries with the credential suffix removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.OnlinePlatform;

namespace Ixtarex.Engine
{
    public static class PerUserDatabase
    {
        static Dictionary<string, Database> databases = new Dictionary<string, Database>();

        public static event Action<DatabaseLoadedArgs> DatabaseLoaded;

        public class DatabaseLoadedArgs
        {
            public Database Database { get; }
            public Credential UserCredential { get; }

            public DatabaseLoadedArgs(Database database, Credential userCredential)
            {
                Database = database;
                UserCredential = userCredential;
            }
        }

        /// <summary>
        /// The key's credential part. For example, "save.db@u1" belongs to credential "u1".
        /// </summary>
        static bool BelongsToUser(string key, Credential credential)
        {
            return key.EndsWith("@" + (string)credential);
        }

        static string GetDatabasePath(string key)
        {
            // Keeps the text before the first '@', e.g. "save.db@u1" gives "save.db".
            return key.Split('@')[0];
        }

        static string GetDatabaseKey(string path, Credential credential)
        {
            return $"{path}@{credential}";
        }

        /// <summary>
        /// Validation runs before any lookup. A repeat call with the same key returns the cached
        /// object without raising DatabaseLoaded again, and handlers run before the first caller
        /// receives the database.
        /// </summary>
        public static Database GetDatabase(string path, Credential credential, bool acceptInvalidCredential = false)
        {
            if (!credential.IsValid && !acceptInvalidCredential)
            {
                throw new InvalidOperationException("PerUserDatabase expects a valid credential");
            }
            if (string.IsNullOrEmpty(path))
            {
                throw new InvalidOperationException("PerUserDatabase expects a non-null and non-empty path");
            }
            string key = GetDatabaseKey(path, credential);
            if (!databases.ContainsKey(key))
            {
                Database database = new Database
                {
                    File = path,
                };
                databases[key] = database;
                DatabaseLoaded?.Invoke(new DatabaseLoadedArgs(database, credential));
            }
            return databases[key];
        }

        public static void UnloadDatabases(Credential credential)
        {
            // Builds a new dictionary without that credential's entries and swaps it in, so the
            // removed databases are only dropped from the cache.
            databases = databases
                .Where(p => !BelongsToUser(p.Key, credential))
                .ToDictionary(p => p.Key, p => p.Value);
        }

        public static void UnloadDatabase(Database db)
        {
            // Takes the first entry whose value compares == to db; when none does, FirstOrDefault
            // yields a default pair whose Key is null, and nothing is removed.
            string key = databases.FirstOrDefault(x => x.Value == db).Key;
            if (key != null)
            {
                databases.Remove(key);
            }
        }

        public static IEnumerable<KeyValuePair<string, Database>> GetDatabases(Credential credential)
        {
            // The field is read now but filtering runs on enumeration, against this dictionary
            // even if UnloadDatabases has since swapped in a new one.
            return databases
                .Where(x => BelongsToUser(x.Key, credential))
                .Select(x => new KeyValuePair<string, Database>(GetDatabasePath(x.Key), x.Value));
        }
    }
}
