/*
 * Stores app settings as text key/value rows in the settings table and exposes typed properties
 * over them through one shared instance. Each getter reads the row for its key and parses the
 * text, falling back to a default when the row is missing, empty or cannot be parsed. Each setter
 * turns its value into text and calls SetKeyValue, which updates the row found by key or inserts a
 * new one. Keys and values are escaped by doubling single quotes and placed inside quoted
 * placeholders.
 */
using System;
using static Tallenia.DAO.DBManager;
using System.Data.SQLite;
using Tallenia.Utils;

namespace Tallenia.DAO
{
    public class SettingsInDB
    {
        /// <summary>
        /// Created once when the class is first used and returned by Default. Other instances can
        /// still be created, and they read the same table.
        /// </summary>
        static SettingsInDB defaultInstance = new SettingsInDB();
        public bool InitializedApp
        {
            // Stored as bool.ToString text, True or False, which bool.Parse reads back regardless
            // of case.
            get { return GetBoolValue("AppInitialized", defaultValue: false); }
            set { SetKeyValue("AppInitialized", value.ToString()); }
        }

        public DateTime TalleniaLastValidateTime
        {
            // Stored as DateTime.Ticks, so the Kind is lost and the value reads back as
            // Unspecified. A missing key gives 0 ticks, which is DateTime.MinValue.
            get { return new DateTime(GetLongValue("TalleniaLastValidateTime", defaultValue: 0)); }
            set
            {
                long value1 = value.Ticks;
                SetKeyValue("TalleniaLastValidateTime", value1.ToString());
            }
        }
        public String TalleniaAccessToken
        {
            // Setting null stores empty text. After that the getter returns the empty string, not
            // the null default, because a row now exists.
            get { return GetStringValue("TalleniaAccessToken", null); }
            set { SetKeyValue("TalleniaAccessToken", value); }
        }
        public String TalleniaRefreshToken
        {
            get { return GetStringValue("TalleniaRefreshToken", null); }
            set { SetKeyValue("TalleniaRefreshToken", value); }
        }
        public long TalleniaAccessTokenExpireAt
        {
            get { return GetLongValue("TalleniaAccessTokenExpireAt", 0); }
            set { SetKeyValue("TalleniaAccessTokenExpireAt", value.ToString()); }
        }
        public long TalleniaRefreshTokenExpireAt
        {
            get { return GetLongValue("TalleniaRefreshTokenExpireAt", 0); }
            set { SetKeyValue("TalleniaRefreshTokenExpireAt", value.ToString()); }
        }
        public long TalleniaAccountId
        {
            get { return GetLongValue("TalleniaAccountId", 0); }
            set { SetKeyValue("TalleniaAccountId", value.ToString()); }
        }
        public String TalleniaDeviceId
        {
            get { return GetStringValue("TalleniaDeviceId", null); }
            set { SetKeyValue("TalleniaDeviceId", value); }
        }
        public long TalleniaMemberLevel
        {
            get { return GetLongValue("TalleniaMemberLevel", 0); }
            set { SetKeyValue("TalleniaMemberLevel", value.ToString()); }
        }
        public long TalleniaMemberExpiredAt
        {
            get { return GetLongValue("TalleniaMemberExpiredAt", 0); }
            set { SetKeyValue("TalleniaMemberExpiredAt", value.ToString()); }
        }
        public String TalleniaAccountEmail
        {
            get { return GetStringValue("TalleniaAccountEmail", null); }
            set { SetKeyValue("TalleniaAccountEmail", value); }
        }

        public bool TalleniaUseLocalServer
        {
            // Stored as 1 or 0 rather than True or False, so it is read with GetLongValue. Any
            // number other than 1 reads as false.
            get { return GetLongValue("TalleniaUseLocalServer", defaultValue: 0) == 1; }
            set { SetKeyValue("TalleniaUseLocalServer", value ? "1" : "0"); }
        }
        public long ConnSyncSuccTickMillsec
        {
            get { return GetLongValue("ConnSyncSuccTickMillsec", 0); }
            set { SetKeyValue("ConnSyncSuccTickMillsec", value.ToString()); }
        }

        public long AccountLinkCheckCount
        {
            get { return GetLongValue("AccountLinkCheckCount", 0); }
            set { SetKeyValue("AccountLinkCheckCount", value.ToString()); }
        }


        public static SettingsInDB Default
        {
            get
            {
                return defaultInstance;
            }
        }

        /// <summary>
        /// Throws on null. SetKeyValue replaces a null value with empty text before calling it.
        /// </summary>
        private static String EscapeSql(String str)
        {
            return str.Replace("'", "''");
        }

        /// <summary>
        /// Returns true when any row has this key. An empty key or a query error returns false.
        /// </summary>
        public bool ContainsKey(String key)
        {
            if (CommonUtil.IsEmpty(key))
            {
                return false;
            }
            SQLiteCommand cmd = Shared.PrepareCommand("SELECT id, key, value FROM settings WHERE key='{0}'", EscapeSql(key));
            SQLiteDataReader reader = null;
            try
            {
                reader = cmd.ExecuteReader();
                if (reader != null && reader.Read())
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                CommonUtil.LogDebug(e);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
            return false;
        }


        /// <summary>
        /// Looks up the row id by key, then updates that row or inserts a new one. An empty key is
        /// ignored, and a null value is stored as empty text. If several rows share a key, only the
        /// first one read is updated. Errors are logged, not thrown.
        /// </summary>
        public void SetKeyValue(String key, String value)
        {
            if (CommonUtil.IsEmpty(key))
            {
                return;
            }
            if (value == null)
            {
                value = "";
            }
            SQLiteCommand cmd = Shared.PrepareCommand("SELECT id, key, value FROM settings WHERE key='{0}'", EscapeSql(key));
            SQLiteDataReader reader = null;
            try
            {
                reader = cmd.ExecuteReader();
                if (reader != null && reader.Read())
                {//has the value before, update it 
                    long settingsID = reader.GetInt64(0);
                    if (!Shared.RunNonQueryCommand("UPDATE settings SET key='{0}', value='{1}' WHERE id={2}",
                        EscapeSql(key), EscapeSql(value), settingsID))
                    {
                        CommonUtil.LogDebug("Failed to update settings for key:" + key);
                    }
                }
                else
                {
                    //insert
                    if (!Shared.RunNonQueryCommand("INSERT INTO settings (key, value) VALUES ('{0}', '{1}')",
                        EscapeSql(key), EscapeSql(value)))
                    {
                        CommonUtil.LogDebug("Failed to insert settings for key:" + key);
                    }
                }
                return;
            }
            catch (Exception e)
            {
                CommonUtil.LogDebug(e);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// Returns the text of the first row with this key. Returns defaultValue when the key is
        /// empty, no row exists, or the query throws. The default for defaultValue is empty text,
        /// which GetLongValue and GetBoolValue treat as missing.
        /// </summary>
        public String GetStringValue(String key, String defaultValue = "")
        {
            if (CommonUtil.IsEmpty(key))
            {
                return defaultValue;
            }
            SQLiteCommand cmd = Shared.PrepareCommand("SELECT key, value from settings where key='{0}'", EscapeSql(key));
            SQLiteDataReader reader = null;
            var result = defaultValue;
            try
            {
                reader = cmd.ExecuteReader();
                if (reader != null && reader.Read())
                {
                    result = reader.GetString(1);
                }
            }
            catch (Exception e)
            {
                CommonUtil.LogDebug(e);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// A missing row and an empty value both come back as empty text and return defaultValue.
        /// Text that long.Parse rejects also returns the default, through the empty catch. Example:
        /// stored 42 gives 42, and stored True gives defaultValue.
        /// </summary>
        public long GetLongValue(String key, long defaultValue = 0)
        {
            long result = defaultValue;
            try
            {
                String str = GetStringValue(key, "");
                if (str == "")
                {
                    return defaultValue;
                }
                return long.Parse(str);
            }
            catch { }
            return result;
        }
        /// <summary>
        /// Accepts True or False in any case. The 1/0 text that some setters write fails bool.Parse
        /// and returns defaultValue.
        /// </summary>
        public bool GetBoolValue(String key, bool defaultValue = false)
        {
            bool result = defaultValue;
            try
            {
                String str = GetStringValue(key, "");
                if (str == "")
                {
                    return defaultValue;
                }
                return bool.Parse(str);
            }
            catch { }
            return result;
        }
    }
}
