// Stand-in for the CylarenNative library (not in the repo), written for this project: the
// native types and entry points that src/NativeLib binds to, for Linux. SMB goes to
// libsmbclient, NFS to libnfs, Baidu and Aliyun to a local folder.
#pragma once

#include <cstdint>
#include <cstddef>
#include <memory>
#include <string>
#include <vector>

namespace cyl {

// Layouts match the __Internal structs of src/NativeLib byte for byte.
struct Config {
    char* UserName;
    char* Password;
    char* Host;
    unsigned Port;
    char* Domain;
    char* KeyPath;          // SMB: the share path the connection was made for
    char* ServerCharset;
    char* AccessToken;
    char* RefreshToken;
    char* DriveID;
    double ExpireTime;
    int VipType;
};

struct FileHandle {
    unsigned char* fid;
    uint64_t fid_length;
    uint64_t treeid;        // protocol of the open file
    uint64_t file_size;
    uint64_t dfs_smb_pointer;
    uint64_t smb_pointer;   // id of the open file in the registry (conn.cpp)
};

struct FileMeta {
    char* Name;
    char* Comment;
    char* HomeDir;
    char* Path;
    char* ThumbLink;
    char* FSID;
    bool IsCorruptMeta;
    unsigned Type;
    bool IsDir;
    bool IsLink;
    bool IsHidden;
    bool IsReadonly;
    int64_t FileSize;
    int64_t CreationTick;       // Unix seconds
    int64_t ModificationTick;   // Unix seconds
};

struct Result {
    char* StVal;
    char* ErrorMessage;
    FileHandle FileHandleValue;
    FileMeta FileMetaValue;
    int ErrorCode;
    bool IsError;
    bool IsStringValue;
    bool IsFileMetaValue;
    bool IsFileMetaArrayValue;
    std::vector<FileMeta> metas;
};

struct NbtServer {
    char* HostName;
    char* IP;
};

struct NbtServerList {
    std::vector<NbtServer> list;
};

enum Protocol { SMB = 1, SFTP = 2, BAIDU = 3, NFS = 4, ALIYUN = 5 };

struct Conn {
    int proto;
    Config config;
    void* api;
};

static_assert(sizeof(Config) == 96, "Config");
static_assert(offsetof(Config, Port) == 24 && offsetof(Config, Domain) == 32, "Config");
static_assert(offsetof(Config, DriveID) == 72 && offsetof(Config, ExpireTime) == 80, "Config");
static_assert(offsetof(Config, VipType) == 88, "Config");
static_assert(sizeof(FileHandle) == 48, "FileHandle");
static_assert(offsetof(FileHandle, smb_pointer) == 40, "FileHandle");
static_assert(sizeof(FileMeta) == 88, "FileMeta");
static_assert(offsetof(FileMeta, FSID) == 40 && offsetof(FileMeta, IsCorruptMeta) == 48, "FileMeta");
static_assert(offsetof(FileMeta, Type) == 52 && offsetof(FileMeta, IsDir) == 56, "FileMeta");
static_assert(offsetof(FileMeta, IsHidden) == 58 && offsetof(FileMeta, IsReadonly) == 59, "FileMeta");
static_assert(offsetof(FileMeta, FileSize) == 64 && offsetof(FileMeta, CreationTick) == 72, "FileMeta");
static_assert(offsetof(FileMeta, ModificationTick) == 80, "FileMeta");
static_assert(sizeof(Result) == 184, "Result");
static_assert(offsetof(Result, FileHandleValue) == 16 && offsetof(Result, FileMetaValue) == 64, "Result");
static_assert(offsetof(Result, ErrorCode) == 152 && offsetof(Result, IsError) == 156, "Result");
static_assert(offsetof(Result, IsFileMetaArrayValue) == 159 && offsetof(Result, metas) == 160, "Result");
static_assert(sizeof(NbtServer) == 16 && sizeof(NbtServerList) == 24, "NbtServer");
static_assert(sizeof(Conn) == 112, "Conn");
static_assert(offsetof(Conn, config) == 8 && offsetof(Conn, api) == 104, "Conn");

// SmbWrapper.cs: this code makes the wrapper throw AuthenticateException.
const int ACCESS_DENIED_ERROR_CODE = 65568;

typedef bool (*ProgressFn)(int64_t done, int64_t total);
typedef bool (*ReadDataFn)(const unsigned char* data, int length);

// types.cpp
char* dupstr(const char* s);
void config_init(Config* c);
void config_copy(Config* dst, const Config* src);
void config_free(Config* c);
void meta_init(FileMeta* m);
void meta_copy(FileMeta* dst, const FileMeta* src);
void meta_free(FileMeta* m);
void meta_set(char** field, const std::string& v);
void handle_init(FileHandle* h);
void handle_copy(FileHandle* dst, const FileHandle* src);
void handle_free(FileHandle* h);
void result_init(Result* r);
void result_free(Result* r);
void result_error(Result* r, int code, const std::string& msg);
void result_string(Result* r, const std::string& s);
void result_errno(Result* r, int err, const std::string& what);   // strerror text
void nbtlist_init(NbtServerList* l);
void nbtlist_add(NbtServerList* l, const char* host, const char* ip);
void nbtlist_free(NbtServerList* l);

inline std::string str(const char* s) { return s ? s : ""; }

// An open file behind a FileHandle (conn.cpp keeps them by id).
struct OpenFile {
    virtual ~OpenFile() {}
    virtual void Read(int64_t off, int64_t max, ReadDataFn cb, Result* r) = 0;
    virtual void Close() = 0;
};
void register_open_file(Result* r, int proto, std::shared_ptr<OpenFile> f, int64_t size);

// What each protocol implements; paths are as the wrappers pass them.
struct Ops {
    virtual ~Ops() {}
    virtual void ListDir(const Config& c, const char* path, Result* r) = 0;
    virtual void Download(const Config& c, const char* remote, const char* local, uint64_t size, ProgressFn p, Result* r) = 0;
    virtual void Upload(const Config& c, const char* remote, const char* local, ProgressFn p, Result* r) = 0;
    virtual void SetTimes(const Config& c, const char* remote, double ctime, double mtime, Result* r) = 0;
    virtual void Mkdir(const Config& c, const char* path, Result* r) = 0;
    virtual void Unlink(const Config& c, const char* path, Result* r) = 0;
    virtual void Rmdir(const Config& c, const char* path, Result* r) = 0;
    virtual void Move(const Config& c, const char* from, const char* to, Result* r) = 0;
    virtual void Open(const Config& c, const char* path, Result* r) = 0;
};
Ops* smb_ops();
Ops* nfs_ops();
Ops* cloud_ops(int proto);   // BAIDU or ALIYUN

// Cloud stand-in extras (localcloud.cpp).
void cloud_search(int proto, const char* start, const char* key, Result* r);
void cloud_playlist(int proto, const char* path, bool isAudio, Result* r);
bool cloud_root(int proto, std::string* root, Result* r);

void smb_clear_pool();
void nfs_clear_pool();

// netbios.cpp
void nbt_set_params(bool allowscan, const char* localip);
void nbt_discover(bool cache, NbtServerList* out);
void nbt_read_cache(NbtServerList* out);
void nbt_clear_cache();
std::string nbt_resolve(const std::string& host);

// Path helpers shared by the backends.
std::string norm_path(const char* p);            // '/'-separated, no trailing '/', "" for root
std::string join_path(const std::string& dir, const std::string& name);
bool copy_progress(int64_t done, int64_t total, ProgressFn p);

}  // namespace cyl

extern "C" {
void* cyl_config_ctor_baidu(cyl::Config* c, const char* acc, const char* ref, double exp, int vip, const char* userid);
void* cyl_config_ctor_aliyun(cyl::Config* c, const char* acc, const char* ref, double exp, const char* driveid);
}
