/*
 * Holds a process-wide map from format keys, such as the DATAOBJ_ constants, to arbitrary values,
 * acting as a clipboard inside the application. SetData inserts or replaces the value under one
 * key, GetData returns null for an absent key, and Clear empties every entry. The internal
 * file-drop handler calls Clear after queueing a move.
 */
using System.Collections.Generic;

namespace Tallenia.FileTransfer
{
    public class FileTransferClipboard
    {
        //DataObject format
        public const string DATAOBJ_SERVER_INFO = "DATAOBJ_SERVER_INFO";
        public const string DATAOBJ_METADATAS = "DATAOBJ_METADATAS";
        public const string DATAOBJ_CALLBACK = "DATAOBJ_CALLBACK";
        public const string DATAOBJ_CUT_ACTION = "DATAOBJ_CUT_ACTION";
        public const string DATAOBJ_CUT_ACTION_VALUE = "TRUE";

        /// <summary>
        /// Static, so all callers share this one map; each method locks on it so a read never sees
        /// a half-finished write.
        /// </summary>
        private static readonly Dictionary<string, object> dictionary = new Dictionary<string, object>();

        public static void SetData(string format, object value)
        {
            lock (dictionary)
            {
                // An existing key is overwritten, so a second SetData with the same format
                // replaces the value instead of Add throwing on the duplicate.
                if (dictionary.ContainsKey(format))
                {
                    dictionary[format] = value;
                }
                else
                {
                    dictionary.Add(format, value);
                }
            }
        }

        public static object GetData(string format)
        {
            object value = null;
            lock (dictionary)
            {
                if (dictionary.ContainsKey(format))
                {
                    value = dictionary[format];
                }
            }
            // Null comes back both for a missing key and for a key stored with a null value, and
            // callers cannot tell the two apart.
            return value;
        }

        public static void Clear()
        {
            lock (dictionary)
            {
                dictionary.Clear();
            }
        }
    }
}
