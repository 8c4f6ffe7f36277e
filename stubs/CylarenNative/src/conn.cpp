// Stand-in for the CylarenNative library (not in the repo), written for this project: Conn,
// which hands each operation to the protocol's Ops (SMB, NFS, or the local-folder clouds), and
// the registry of files opened for ranged reads.
#include "native.h"

#include <cerrno>
#include <cstring>
#include <ctime>
#include <map>
#include <mutex>

namespace cyl {

std::string norm_path(const char* p) {
    std::string in = str(p), out;
    for (char ch : in) {
        if (ch == '\\') ch = '/';
        if (ch == '/' && !out.empty() && out.back() == '/') continue;
        out += ch;
    }
    while (!out.empty() && out.back() == '/') out.pop_back();
    return out;
}

std::string join_path(const std::string& dir, const std::string& name) {
    if (dir.empty() || dir == "/") return "/" + name;
    return dir + "/" + name;
}

// Calls the caller's progress callback; false means stop.
bool copy_progress(int64_t done, int64_t total, ProgressFn p) {
    return p == nullptr || p(done, total);
}

namespace {

std::mutex g_files_lock;
std::map<uint64_t, std::shared_ptr<OpenFile>> g_files;
uint64_t g_next_file = 1;

Ops* ops_for(int proto, Result* r) {
    switch (proto) {
    case SMB: return smb_ops();
    case NFS: return nfs_ops();
    case BAIDU:
    case ALIYUN: return cloud_ops(proto);
    }
    result_error(r, EPROTONOSUPPORT, "Protocol not supported by this library: " + std::to_string(proto));
    return nullptr;
}

// Every open file is wrapped so that a read and a close of the same handle never overlap.
struct LockedFile : OpenFile {
    std::mutex m;
    std::shared_ptr<OpenFile> inner;
    bool closed = false;
    void Read(int64_t off, int64_t max, ReadDataFn cb, Result* r) override {
        std::lock_guard<std::mutex> g(m);
        if (closed) { result_error(r, EBADF, "File is closed"); return; }
        inner->Read(off, max, cb, r);
    }
    void Close() override {
        std::lock_guard<std::mutex> g(m);
        if (!closed) { closed = true; inner->Close(); }
    }
};

std::shared_ptr<OpenFile> find_file(const FileHandle* fh) {
    std::lock_guard<std::mutex> g(g_files_lock);
    auto it = fh ? g_files.find(fh->smb_pointer) : g_files.end();
    return it == g_files.end() ? nullptr : it->second;
}

}  // namespace

void register_open_file(Result* r, int proto, std::shared_ptr<OpenFile> f, int64_t size) {
    auto lf = std::make_shared<LockedFile>();
    lf->inner = f;
    uint64_t id;
    {
        std::lock_guard<std::mutex> g(g_files_lock);
        id = g_next_file++;
        g_files[id] = lf;
    }
    r->FileHandleValue.treeid = proto;
    r->FileHandleValue.file_size = size;
    r->FileHandleValue.smb_pointer = id;
}

}  // namespace cyl

using namespace cyl;

extern "C" {

// The Config is passed by value; here it arrives as a pointer and is copied (the caller keeps
// and destroys its own).
void* cyl_conn_ctor(Conn* c, int proto, const Config* cfg) {
    c->proto = proto;
    if (cfg) config_copy(&c->config, cfg); else config_init(&c->config);
    c->api = nullptr;
    return c;
}
void* cyl_conn_cctor(Conn* c, const Conn* o) { return cyl_conn_ctor(c, o->proto, &o->config); }
void cyl_conn_dtor(Conn* c, int) { config_free(&c->config); }

void cyl_conn_listdir(Conn* c, Result* r, const char* path) {
    result_init(r);
    if (Ops* o = ops_for(c->proto, r)) o->ListDir(c->config, path, r);
}
void cyl_conn_download(Conn* c, Result* r, const char* remote, const char* local, uint64_t size, ProgressFn p) {
    result_init(r);
    if (Ops* o = ops_for(c->proto, r)) o->Download(c->config, remote, local, size, p, r);
}
void cyl_conn_upload(Conn* c, Result* r, const char* remote, const char* local, ProgressFn p) {
    result_init(r);
    if (Ops* o = ops_for(c->proto, r)) o->Upload(c->config, remote, local, p, r);
}
void cyl_conn_settimes(Conn* c, Result* r, const char* remote, double ctime, double mtime) {
    result_init(r);
    if (Ops* o = ops_for(c->proto, r)) o->SetTimes(c->config, remote, ctime, mtime, r);
}
void cyl_conn_mkdir(Conn* c, Result* r, const char* path) {
    result_init(r);
    if (Ops* o = ops_for(c->proto, r)) o->Mkdir(c->config, path, r);
}
void cyl_conn_unlink(Conn* c, Result* r, const char* path) {
    result_init(r);
    if (Ops* o = ops_for(c->proto, r)) o->Unlink(c->config, path, r);
}
void cyl_conn_rmdir(Conn* c, Result* r, const char* path) {
    result_init(r);
    if (Ops* o = ops_for(c->proto, r)) o->Rmdir(c->config, path, r);
}
void cyl_conn_move(Conn* c, Result* r, const char* from, const char* to) {
    result_init(r);
    if (Ops* o = ops_for(c->proto, r)) o->Move(c->config, from, to, r);
}
void cyl_conn_openfile(Conn* c, Result* r, const char* path) {
    result_init(r);
    if (Ops* o = ops_for(c->proto, r)) o->Open(c->config, path, r);
}
void cyl_conn_readdata(Conn*, Result* r, const FileHandle* fh, int64_t off, int64_t max, ReadDataFn cb) {
    result_init(r);
    auto f = find_file(fh);
    if (!f) { result_error(r, EBADF, "Unknown file handle"); return; }
    f->Read(off, max, cb, r);
}
void cyl_conn_closefile(Conn*, Result* r, const FileHandle* fh) {
    result_init(r);
    std::shared_ptr<OpenFile> f;
    {
        std::lock_guard<std::mutex> g(g_files_lock);
        auto it = fh ? g_files.find(fh->smb_pointer) : g_files.end();
        if (it != g_files.end()) { f = it->second; g_files.erase(it); }
    }
    if (!f) { result_error(r, EBADF, "Unknown file handle"); return; }
    f->Close();
}

void cyl_conn_searchdir(Conn* c, Result* r, const char* start, const char* key) {
    result_init(r);
    if (c->proto == BAIDU || c->proto == ALIYUN) cloud_search(c->proto, start, key, r);
    else result_error(r, ENOTSUP, "SearchDir is only for Baidu and Aliyun");
}
void cyl_conn_loadplaylist(Conn* c, Result* r, const char* path, int isAudio) {
    result_init(r);
    if (c->proto == BAIDU || c->proto == ALIYUN) cloud_playlist(c->proto, path, isAudio != 0, r);
    else result_error(r, ENOTSUP, "LoadStreamblePlayList is only for Baidu and Aliyun");
}

// Baidu sign-in stand-in: the account is the local folder; its name is the user id the
// config was made with, or the folder's name, and the VIP type is 0 (no tier).
void cyl_conn_resolvebaidu(Conn* c, Config* ret) {
    config_init(ret);
    Result tmp;
    result_init(&tmp);
    std::string root;
    if (cloud_root(BAIDU, &root, &tmp) && c->config.AccessToken && *c->config.AccessToken) {
        std::string name = str(c->config.UserName);
        if (name.empty()) name = root.substr(root.find_last_of('/') + 1);
        cyl_config_ctor_baidu(ret, c->config.AccessToken, c->config.RefreshToken, c->config.ExpireTime, 0, name.c_str());
    }
    result_free(&tmp);
}

void cyl_conn_clearnetbioscache() { nbt_clear_cache(); }
void cyl_conn_clearconnectionpool() { smb_clear_pool(); nfs_clear_pool(); }
void cyl_conn_discoverbymaster(NbtServerList* ret) { nbtlist_init(ret); nbt_discover(false, ret); }
void cyl_conn_discoverandcache() { nbt_discover(true, nullptr); }
void cyl_conn_readnetbioscache(NbtServerList* ret) { nbtlist_init(ret); nbt_read_cache(ret); }

// ---- Aliyun sign-in stand-ins: no server can be had, so tokens are local and never expire
// early; a refresh hands back what it was given.
void cyl_aliyun_checktoken(Config* ret, const char* reftk, const char* acctk, int accexp) {
    config_init(ret);
    if (reftk && *reftk && acctk && *acctk)
        cyl_config_ctor_aliyun(ret, acctk, reftk, accexp, nullptr);
}
void cyl_aliyun_tokenbycode(Config* ret, const char* code) {
    config_init(ret);
    if (code && *code) {
        std::string acc = std::string("local-access-") + code, ref = std::string("local-refresh-") + code;
        cyl_config_ctor_aliyun(ret, acc.c_str(), ref.c_str(), (double)(time(nullptr) + 7200), nullptr);
    }
}
void cyl_aliyun_defaultdriveid(Result* r, const char*, const char* acctk, int) {
    result_init(r);
    std::string root;
    if (!cloud_root(ALIYUN, &root, r)) return;
    if (!acctk || !*acctk) { result_error(r, EACCES, "Not signed in"); return; }
    result_string(r, "local");
}
void cyl_aliyun_username(Result* r, const char* acctk) {
    result_init(r);
    std::string root;
    if (!cloud_root(ALIYUN, &root, r)) return;
    if (!acctk || !*acctk) { result_error(r, EACCES, "Not signed in"); return; }
    result_string(r, root.substr(root.find_last_of('/') + 1));
}

}  // extern "C"
