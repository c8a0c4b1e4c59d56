/*
 * Keeps a process-wide map from a key to a QvxTable that serves as a hand-off store. A table is
 * added under a key, and getTableFromCache removes it as it returns it, so each stored table can
 * be fetched only once. All state is static, so the single instance adds nothing beyond the static
 * members. uniqueId is an eight-character string of letters and digits, drawn once when the class
 * is first used.
 */
using System;
using System.Collections.Generic;
using QlikView.Qvx.QvxLibrary;

namespace JalviTo
{
    class Cache
    {
        /**
         * Java style singelton
         */
        static readonly Cache instance = new Cache();
        /// <summary>
        /// Set once, so every reader in the process sees the same value.
        /// </summary>
        public static String uniqueId = getRandomId();
        static Dictionary<string, QvxTable> cachedTables_ = new Dictionary<string, QvxTable>();
        private Cache()
        {
        }
        public static Cache Instance
        {
            get
            {
                return instance;
            }
        }
        public static Dictionary<string, QvxTable> getCachedTables()
        {
            return cachedTables_;
        }
        /// <summary>
        /// Removing first replaces any table already under the key, where Dictionary.Add alone
        /// would throw on a duplicate.
        /// </summary>
        public static void addTableToCache(string key, QvxTable table)
        {
            if (cachedTables_.ContainsKey(key))
            {
                cachedTables_.Remove(key);
            }
            cachedTables_.Add(key, table);
        }
        /// <summary>
        /// An unknown name throws a reply exception with QVX_INVALID_REQUEST. A found table is
        /// removed, so a second call with the same name throws.
        /// </summary>
        public static QvxTable getTableFromCache(string name)
        {
            if (cachedTables_.ContainsKey(name))
            {
                QvxTable cachedTable = cachedTables_[name];
                cachedTables_.Remove(name);
                return cachedTable;
            }
            else
            {
                throw new QvxPleaseSendReplyException(QvxResult.QVX_INVALID_REQUEST, "Failed to load table: " + name + ". Not Found.");
            }
        }
        public static void removeTableFromCache(string key)
        {
            if (cachedTables_.ContainsKey(key))
            {
                cachedTables_.Remove(key);
            }
        }
        public static void clearCache()
        {
            cachedTables_.Clear();
        }

        private static string getRandomId()
        {
            Random ran = new Random();
            char[] arr = new char[8];
            for (int i = 0; i < arr.Length; i++)
            {
                // Each character first picks one of three classes with equal odds, because Next(1,
                // 4) returns 1, 2 or 3. The upper bounds of Next are exclusive, so '{' and ':' end
                // the ranges at 'z' and '9'.
                switch (ran.Next(1, 4))
                {
                    // '[' directly follows 'Z', so this range covers 'A' through 'Z'.
                    case 1: arr[i] = (Char)ran.Next('A', '['); // A-Z
                        break;
                    case 2: arr[i] = (Char)ran.Next('a', '{'); // a-z
                        break;
                    case 3: arr[i] = (Char)ran.Next('0', ':'); // 0-9
                        break;
                    default: arr[i] = (Char)ran.Next('A', 'Z'); // A-Z
                        break;
                }

            }
            return new string(arr);
        }

    }
}
