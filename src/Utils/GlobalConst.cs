/*
 * Compile-time settings shared across the app: the build variant flag, the app tag and
 * account-service addresses, the support contact and database file name, the local ports of the
 * player stream, thumbnail and sign-in callback servers, the string keys under which connection
 * properties are stored, and the client credentials each cloud sign-in sends.
 */
namespace Tallenia.Utils
{
    /// <summary>
    /// App-wide constants. Vendor ids, secrets and hosts are placeholders: the real ones are not part of this source.
    /// </summary>
    public static class GlobalConst
    {
        /// <summary>
        /// Because it is static readonly and not const, its value is read at run time and is not
        /// copied into other assemblies when they compile.
        /// </summary>
        public static readonly bool CNPackage = false;
        public const string TalleniaApp = "OFWIN";
        public const string TalleniaEndpoint = "https://api.appvendor.example";
        // The local account-service stand-in (stubs/AccountService), used when SettingsInDB.TalleniaUseLocalServer is set.
        public const string TalleniaLocalEndpoint = "http://127.0.0.1:18090";
        public const string SUPPORT_EMAIL = "support@appvendor.example";
        public const string DB_FILE_NAME = "tallenia.db";

        /// <summary>
        /// Each port belongs to its own local server, so the three must differ. GoogleDriveWrapper
        /// builds its player URL on the first one.
        /// </summary>
        public const int HTTP_SERVER_PORT_FOR_PLAYER = 52471;
        public const int HTTP_SERVER_PORT_FOR_THUMBNAIL = 52472;
        public const int SIGN_IN_CALLBACK_SERVER_PORT = 52473;

        // Keys of the dictionary S3Wrapper.SplitBucketAndKey returns, and the path pieces it compares with.
        public const string BUCKET_KEY = "bucket";
        public const string KEY_KEY = "key";
        public const string URL_STRING_SEPARATOR = "/";
        public const string ROOT_DIR_ID = "/";
        public const string CURRENT_DIR_ID = ".";
        public const string PARENT_DIR_ID = "..";

        // Keys of server_props.
        public const string BYPASS_UNTRUST_CERTIFICATE = "BYPASS_UNTRUST_CERTIFICATE";
        /// <summary>
        /// These key strings are stored with each connection, so changing one stops existing
        /// connections from finding their saved value. GoogleDriveWrapper keeps the signed-in token
        /// as JSON under this key, and with an empty value it cannot build a client.
        /// </summary>
        public const string GOOGLE_AUTH_DATA = "GOOGLE_AUTH_DATA";
        public const string S3_BUCKET_NAME = "S3_BUCKET_NAME";
        public const string S3_HOST_LINK = "S3_HOST_LINK";
        public const string S3_REGION_NAME = "S3_REGION_NAME";
        public const string DROPBOX_ACCESS_TOKEN = "DROPBOX_ACCESS_TOKEN";
        public const string DROPBOX_REFRESH_TOKEN = "DROPBOX_REFRESH_TOKEN";
        public const string DROPBOX_EXPIRE_TIME = "DROPBOX_EXPIRE_TIME";
        public const string DROPBOX_UID = "DROPBOX_UID";
        public const string DROPBOX_SCOPE_LIST = "DROPBOX_SCOPE_LIST";
        public const string ONEDRIVE_ACCOUNT_ID = "ONEDRIVE_ACCOUNT_ID";
        public const string ONEDRIVE_ACCESS_TOKEN = "ONEDRIVE_ACCESS_TOKEN";
        public const string ONEDRIVE_TOKEN_EXPIRE_TIME = "ONEDRIVE_TOKEN_EXPIRE_TIME";
        public const string ONEDRIVE_REFRESH_TOKEN = "ONEDRIVE_REFRESH_TOKEN";
        public const string ONEDRIVE_REFRESH_TOKEN_CREATION_TIME = "ONEDRIVE_REFRESH_TOKEN_CREATION_TIME";
        public const string ONEDRIVE_TENENT_ID = "ONEDRIVE_TENENT_ID";
        public const string BOX_ACCESS_TOKEN = "BOX_ACCESS_TOKEN";
        public const string BOX_REFRESH_TOKEN = "BOX_REFRESH_TOKEN";
        public const string BOX_EXPIRED_TIME = "BOX_EXPIRED_TIME";
        public const string BOX_UID = "BOX_UID";
        public const string BAIDU_ACCESS_TOKEN = "BAIDU_ACCESS_TOKEN";
        public const string BAIDU_REFRESH_TOKEN = "BAIDU_REFRESH_TOKEN";
        public const string BAIDU_EXPIRE_TIME = "BAIDU_EXPIRE_TIME";
        public const string BAIDU_VIP_TYPE = "BAIDU_VIP_TYPE";

        // Vendor app credentials (placeholders).
        public const string DROPBOX_APP_KEY = "YOUR_DROPBOX_APP_KEY";
        public const string DROPBOX_APP_SECRET = "YOUR_DROPBOX_APP_SECRET";
        public const string ONEDRIVE_CLIENT_ID = "YOUR_ONEDRIVE_CLIENT_ID";
        public const string ONEDRIVE_REDIRECT_URI = "https://login.appvendor.example/onedrive/redirect";
        public const string ONEDRIVE_DEFAULT_TENENT_ID = "common";
        public const string BOX_CLIENT_ID = "YOUR_BOX_CLIENT_ID";
        public const string BOX_CLIENT_SECRET = "YOUR_BOX_CLIENT_SECRET";
        public const string BOX_REDIRECT_URI = "https://login.appvendor.example/box/redirect";
        public const string GOOGLE_CLIENT_ID = "YOUR_GOOGLE_CLIENT_ID";
        public const string GOOGLE_CLIENT_SECRET = "YOUR_GOOGLE_CLIENT_SECRET";
        public const string BAIDU_CLIENT_ID = "YOUR_BAIDU_CLIENT_ID";
        public const string BAIDU_CLIENT_SECRET = "YOUR_BAIDU_CLIENT_SECRET";
        /// <summary>
        /// Joining an int into the string is not a constant expression, so this value is static
        /// readonly. It follows SIGN_IN_CALLBACK_SERVER_PORT if that port changes.
        /// </summary>
        public static readonly string BAIDU_REDIRECT_URI = "http://127.0.0.1:" + SIGN_IN_CALLBACK_SERVER_PORT + "/baidu";
    }
}
