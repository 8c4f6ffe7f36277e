/* Stand-in for the CylarenNative library (not in the repo), written for this project: gives
   each entry point of src/NativeLib its MSVC-decorated name, as a symbol assigned to a plain C
   function. Linked with gold (GNU ld cannot take names with '@'). */

/* Config */
"??0Config@NativeLib@@QEAA@PEBD00I0@Z" = cyl_config_ctor_nfs;
"??0Config@NativeLib@@QEAA@PEBD00I00@Z" = cyl_config_ctor_smb;
"??0Config@NativeLib@@QEAA@PEBD0NH0@Z" = cyl_config_ctor_baidu;
"??0Config@NativeLib@@QEAA@PEBD0N0@Z" = cyl_config_ctor_aliyun;
"??0Config@NativeLib@@QEAA@AEBV01@@Z" = cyl_config_cctor;
"??1Config@NativeLib@@QEAA@XZ" = cyl_config_dtor;
"?ExpireTime@Config@NativeLib@@QEAANXZ" = cyl_config_expiretime;
"?RefreshToken@Config@NativeLib@@QEAAPEBDXZ" = cyl_config_refreshtoken;
"?UserName@Config@NativeLib@@QEAAPEBDXZ" = cyl_config_username;
"?Password@Config@NativeLib@@QEAAPEBDXZ" = cyl_config_password;
"?Host@Config@NativeLib@@QEAAPEBDXZ" = cyl_config_host;
"?Port@Config@NativeLib@@QEAAIXZ" = cyl_config_port;
"?Domain@Config@NativeLib@@QEAAPEBDXZ" = cyl_config_domain;
"?KeyPath@Config@NativeLib@@QEAAPEBDXZ" = cyl_config_keypath;
"?ServerCharset@Config@NativeLib@@QEAAPEBDXZ" = cyl_config_servercharset;
"?VipType@Config@NativeLib@@QEAAHXZ" = cyl_config_viptype;
"?AccessToken@Config@NativeLib@@QEAAPEBDXZ" = cyl_config_accesstoken;
"?DriveID@Config@NativeLib@@QEAAPEBDXZ" = cyl_config_driveid;

/* Conn */
"??0Conn@NativeLib@@QEAA@W4Protocol@1@VConfig@1@@Z" = cyl_conn_ctor;
"??0Conn@NativeLib@@QEAA@AEBV01@@Z" = cyl_conn_cctor;
"??1Conn@NativeLib@@QEAA@XZ" = cyl_conn_dtor;
"?ClearNetbiosCache@Conn@NativeLib@@SAXXZ" = cyl_conn_clearnetbioscache;
"?ClearConnectionPool@Conn@NativeLib@@SAXXZ" = cyl_conn_clearconnectionpool;
"?DiscoverByMasterBroser@Conn@NativeLib@@SA?AVNbtServerList@2@XZ" = cyl_conn_discoverbymaster;
"?DiscoverAndCacheByNetbios@Conn@NativeLib@@SAXXZ" = cyl_conn_discoverandcache;
"?ReadNetbiosCache@Conn@NativeLib@@SA?AVNbtServerList@2@XZ" = cyl_conn_readnetbioscache;
"?ConvertToSSHKey@Conn@NativeLib@@SA_NPEBD00@Z" = cyl_converttosshkey;
"?AliyunCheckTokenExpireAndRefresh@Conn@NativeLib@@SA?AVConfig@2@PEBD0J@Z" = cyl_aliyun_checktoken;
"?AliyunFetchDefaultDriveId@Conn@NativeLib@@SA?AVResult@2@PEBD0J@Z" = cyl_aliyun_defaultdriveid;
"?AliyunFetchTokenByCode@Conn@NativeLib@@SA?AVConfig@2@PEBD@Z" = cyl_aliyun_tokenbycode;
"?AliyunFetchUserName@Conn@NativeLib@@SA?AVResult@2@PEBD@Z" = cyl_aliyun_username;
"?ListDir@Conn@NativeLib@@QEAA?AVResult@2@PEBD@Z" = cyl_conn_listdir;
"?DownloadFileToLocal@Conn@NativeLib@@QEAA?AVResult@2@PEBD0_KP6A_N_J2@Z@Z" = cyl_conn_download;
"?UploadFileFromLocal@Conn@NativeLib@@QEAA?AVResult@2@PEBD0P6A_N_J1@Z@Z" = cyl_conn_upload;
"?UpdateRemoteTimeStamp@Conn@NativeLib@@QEAA?AVResult@2@PEBDNN@Z" = cyl_conn_settimes;
"?CreateRemoteFolder@Conn@NativeLib@@QEAA?AVResult@2@PEBD@Z" = cyl_conn_mkdir;
"?DeleteRemoteFile@Conn@NativeLib@@QEAA?AVResult@2@PEBD@Z" = cyl_conn_unlink;
"?DeleteRemoteFolder@Conn@NativeLib@@QEAA?AVResult@2@PEBD@Z" = cyl_conn_rmdir;
"?MoveRemoteItem@Conn@NativeLib@@QEAA?AVResult@2@PEBD0@Z" = cyl_conn_move;
"?SearchDir@Conn@NativeLib@@QEAA?AVResult@2@PEBD0@Z" = cyl_conn_searchdir;
"?OpenFile@Conn@NativeLib@@QEAA?AVResult@2@PEBD@Z" = cyl_conn_openfile;
"?ReadData@Conn@NativeLib@@QEAA?AVResult@2@AEBVFileHandle@2@_J1P6A_NPEBEH@Z@Z" = cyl_conn_readdata;
"?CloseFile@Conn@NativeLib@@QEAA?AVResult@2@AEBVFileHandle@2@@Z" = cyl_conn_closefile;
"?LoadStreamblePlayList@Conn@NativeLib@@QEAA?AVResult@2@PEBD_N@Z" = cyl_conn_loadplaylist;
"?ResolveBaiduUserNameAndVipType@Conn@NativeLib@@QEAA?AVConfig@2@XZ" = cyl_conn_resolvebaidu;

/* FileHandle */
"??0FileHandle@NativeLib@@QEAA@XZ" = cyl_fh_ctor;
"??0FileHandle@NativeLib@@QEAA@AEBV01@@Z" = cyl_fh_cctor;
"??1FileHandle@NativeLib@@QEAA@XZ" = cyl_fh_dtor;
"?SetFid@FileHandle@NativeLib@@QEAAXPEAEJ@Z" = cyl_fh_setfid;
"?GetFidLength@FileHandle@NativeLib@@QEBA_KXZ" = cyl_fh_getfidlength;
"?GetFid@FileHandle@NativeLib@@QEBAPEAEXZ" = cyl_fh_getfid;

/* FileMeta */
"??0FileMeta@NativeLib@@QEAA@XZ" = cyl_meta_ctor;
"??0FileMeta@NativeLib@@QEAA@AEBV01@@Z" = cyl_meta_cctor;
"??1FileMeta@NativeLib@@QEAA@XZ" = cyl_meta_dtor;
"?SetName@FileMeta@NativeLib@@QEAAXPEBD@Z" = cyl_meta_setname;
"?SetComment@FileMeta@NativeLib@@QEAAXPEBD@Z" = cyl_meta_setcomment;
"?SetHomeDir@FileMeta@NativeLib@@QEAAXPEBD@Z" = cyl_meta_sethomedir;
"?SetPath@FileMeta@NativeLib@@QEAAXPEBD@Z" = cyl_meta_setpath;
"?SetThumbLink@FileMeta@NativeLib@@QEAAXPEBD@Z" = cyl_meta_setthumblink;
"?SetFSID@FileMeta@NativeLib@@QEAAXPEBD@Z" = cyl_meta_setfsid;
"?Name@FileMeta@NativeLib@@QEAAPEBDXZ" = cyl_meta_name;
"?Comment@FileMeta@NativeLib@@QEAAPEBDXZ" = cyl_meta_comment;
"?HomeDir@FileMeta@NativeLib@@QEAAPEBDXZ" = cyl_meta_homedir;
"?Path@FileMeta@NativeLib@@QEAAPEBDXZ" = cyl_meta_path;
"?ThumbLink@FileMeta@NativeLib@@QEAAPEBDXZ" = cyl_meta_thumblink;
"?FSID@FileMeta@NativeLib@@QEAAPEBDXZ" = cyl_meta_fsid;

/* NativeUtils (the copy constructor is imported from "Tallenia", never called; exported here
   all the same) */
"??0NativeUtils@NativeLib@@QEAA@AEBV01@@Z" = cyl_nativeutils_cctor;
"?GenerateQrcode@NativeUtils@NativeLib@@SAXPEBD0@Z" = cyl_qrcode;
"?ExitApplication@NativeUtils@NativeLib@@SAXXZ" = cyl_exitapplication;
"?GenerateVideoScreenshot@NativeUtils@NativeLib@@SAHPEBD0@Z" = cyl_videoscreenshot;
"?SmbParams@NativeUtils@NativeLib@@SAX_NPEBD@Z" = cyl_smbparams;

/* NbtServer, NbtServerList */
"??0NbtServer@NativeLib@@QEAA@PEBD0@Z" = cyl_nbt_ctor;
"??0NbtServer@NativeLib@@QEAA@AEBV01@@Z" = cyl_nbt_cctor;
"??1NbtServer@NativeLib@@QEAA@XZ" = cyl_nbt_dtor;
"??0NbtServerList@NativeLib@@QEAA@XZ" = cyl_nbtlist_ctor;
"??1NbtServerList@NativeLib@@QEAA@XZ" = cyl_nbtlist_dtor;
"?Add@NbtServerList@NativeLib@@QEAAXPEBD0@Z" = cyl_nbtlist_add;
"?GetHostName@NbtServerList@NativeLib@@QEAAPEBDH@Z" = cyl_nbtlist_gethostname;
"?GetIP@NbtServerList@NativeLib@@QEAAPEBDH@Z" = cyl_nbtlist_getip;
"?Length@NbtServerList@NativeLib@@QEAAHXZ" = cyl_nbtlist_length;

/* Result */
"??0Result@NativeLib@@QEAA@XZ" = cyl_result_ctor;
"??0Result@NativeLib@@QEAA@AEAVFileMeta@1@@Z" = cyl_result_ctor_meta;
"??0Result@NativeLib@@QEAA@PEBD@Z" = cyl_result_ctor_str;
"??0Result@NativeLib@@QEAA@HPEBD@Z" = cyl_result_ctor_err;
"??0Result@NativeLib@@QEAA@AEAVFileHandle@1@@Z" = cyl_result_ctor_fh;
"??1Result@NativeLib@@QEAA@XZ" = cyl_result_dtor;
"?GetFileMetaAt@Result@NativeLib@@QEAA?AVFileMeta@2@H@Z" = cyl_result_getfilemetaat;
"?FileMetaArrayValueLength@Result@NativeLib@@QEAAHXZ" = cyl_result_filemetaarrayvaluelength;
"?ErrorMessage@Result@NativeLib@@QEAAPEBDXZ" = cyl_result_errormessage;
"?StringValue@Result@NativeLib@@QEAAPEBDXZ" = cyl_result_stringvalue;
