// Stand-in for the CylarenNative library (not in the repo), written for this project:
// Config, FileMeta, FileHandle, Result, NbtServer and NbtServerList as src/NativeLib lays them
// out. Strings are owned copies (malloc); destructors free them.
#include "native.h"

#include <cerrno>
#include <cstdlib>
#include <cstring>
#include <new>

namespace cyl {

char* dupstr(const char* s) { return s ? strdup(s) : nullptr; }

static void setstr(char** field, const char* v) {
    free(*field);
    *field = dupstr(v);
}

void config_init(Config* c) { memset(c, 0, sizeof(*c)); }

void config_copy(Config* dst, const Config* src) {
    *dst = *src;
    dst->UserName = dupstr(src->UserName);
    dst->Password = dupstr(src->Password);
    dst->Host = dupstr(src->Host);
    dst->Domain = dupstr(src->Domain);
    dst->KeyPath = dupstr(src->KeyPath);
    dst->ServerCharset = dupstr(src->ServerCharset);
    dst->AccessToken = dupstr(src->AccessToken);
    dst->RefreshToken = dupstr(src->RefreshToken);
    dst->DriveID = dupstr(src->DriveID);
}

void config_free(Config* c) {
    free(c->UserName); free(c->Password); free(c->Host); free(c->Domain); free(c->KeyPath);
    free(c->ServerCharset); free(c->AccessToken); free(c->RefreshToken); free(c->DriveID);
    config_init(c);
}

void meta_init(FileMeta* m) { memset(m, 0, sizeof(*m)); }

void meta_copy(FileMeta* dst, const FileMeta* src) {
    *dst = *src;
    dst->Name = dupstr(src->Name);
    dst->Comment = dupstr(src->Comment);
    dst->HomeDir = dupstr(src->HomeDir);
    dst->Path = dupstr(src->Path);
    dst->ThumbLink = dupstr(src->ThumbLink);
    dst->FSID = dupstr(src->FSID);
}

void meta_free(FileMeta* m) {
    free(m->Name); free(m->Comment); free(m->HomeDir); free(m->Path); free(m->ThumbLink); free(m->FSID);
    meta_init(m);
}

void meta_set(char** field, const std::string& v) { setstr(field, v.c_str()); }

void handle_init(FileHandle* h) { memset(h, 0, sizeof(*h)); }

void handle_copy(FileHandle* dst, const FileHandle* src) {
    *dst = *src;
    dst->fid = nullptr;
    if (src->fid && src->fid_length) {
        dst->fid = (unsigned char*)malloc(src->fid_length);
        memcpy(dst->fid, src->fid, src->fid_length);
    } else {
        dst->fid_length = 0;
    }
}

void handle_free(FileHandle* h) {
    free(h->fid);
    handle_init(h);
}

void result_init(Result* r) {
    memset((void*)r, 0, sizeof(*r));
    new (&r->metas) std::vector<FileMeta>();
}

void result_free(Result* r) {
    free(r->StVal);
    free(r->ErrorMessage);
    handle_free(&r->FileHandleValue);
    meta_free(&r->FileMetaValue);
    for (auto& m : r->metas) meta_free(&m);
    r->metas.~vector();
    memset((void*)r, 0, sizeof(*r));
}

void result_error(Result* r, int code, const std::string& msg) {
    r->IsError = true;
    r->ErrorCode = code ? code : -1;
    setstr(&r->ErrorMessage, msg.c_str());
}

void result_errno(Result* r, int err, const std::string& what) {
    if (err == 0) err = EIO;
    std::string msg = std::string(strerror(err)) + ": " + what;
    result_error(r, err, msg);
}

void result_string(Result* r, const std::string& s) {
    r->IsStringValue = true;
    setstr(&r->StVal, s.c_str());
}

void nbtlist_init(NbtServerList* l) { new (&l->list) std::vector<NbtServer>(); }

void nbtlist_add(NbtServerList* l, const char* host, const char* ip) {
    l->list.push_back(NbtServer{dupstr(host), dupstr(ip)});
}

void nbtlist_free(NbtServerList* l) {
    for (auto& s : l->list) { free(s.HostName); free(s.IP); }
    l->list.~vector();
}

}  // namespace cyl

using namespace cyl;

extern "C" {

// ---- Config
void* cyl_config_ctor_nfs(Config* c, const char* un, const char* pwd, const char* hst, unsigned pt, const char* dm) {
    config_init(c);
    c->UserName = dupstr(un); c->Password = dupstr(pwd); c->Host = dupstr(hst); c->Port = pt; c->Domain = dupstr(dm);
    return c;
}
void* cyl_config_ctor_smb(Config* c, const char* un, const char* pwd, const char* hst, unsigned pt, const char* keypath, const char* charset) {
    config_init(c);
    c->UserName = dupstr(un); c->Password = dupstr(pwd); c->Host = dupstr(hst); c->Port = pt;
    c->KeyPath = dupstr(keypath); c->ServerCharset = dupstr(charset);
    return c;
}
// Baidu: the user id is kept as UserName (BaiduWrapper.cs reads it back so).
void* cyl_config_ctor_baidu(Config* c, const char* acc, const char* ref, double exp, int vip, const char* userid) {
    config_init(c);
    c->AccessToken = dupstr(acc); c->RefreshToken = dupstr(ref); c->ExpireTime = exp; c->VipType = vip;
    c->UserName = dupstr(userid);
    return c;
}
void* cyl_config_ctor_aliyun(Config* c, const char* acc, const char* ref, double exp, const char* driveid) {
    config_init(c);
    c->AccessToken = dupstr(acc); c->RefreshToken = dupstr(ref); c->ExpireTime = exp; c->DriveID = dupstr(driveid);
    return c;
}
void* cyl_config_cctor(Config* c, const Config* o) { config_copy(c, o); return c; }
void cyl_config_dtor(Config* c, int) { config_free(c); }
double cyl_config_expiretime(Config* c) { return c->ExpireTime; }
const char* cyl_config_refreshtoken(Config* c) { return c->RefreshToken; }
const char* cyl_config_username(Config* c) { return c->UserName; }
const char* cyl_config_password(Config* c) { return c->Password; }
const char* cyl_config_host(Config* c) { return c->Host; }
unsigned cyl_config_port(Config* c) { return c->Port; }
const char* cyl_config_domain(Config* c) { return c->Domain; }
const char* cyl_config_keypath(Config* c) { return c->KeyPath; }
const char* cyl_config_servercharset(Config* c) { return c->ServerCharset; }
int cyl_config_viptype(Config* c) { return c->VipType; }
const char* cyl_config_accesstoken(Config* c) { return c->AccessToken; }
const char* cyl_config_driveid(Config* c) { return c->DriveID; }

// ---- FileHandle
void* cyl_fh_ctor(FileHandle* h) { handle_init(h); return h; }
void* cyl_fh_cctor(FileHandle* h, const FileHandle* o) { handle_copy(h, o); return h; }
void cyl_fh_dtor(FileHandle* h, int) { handle_free(h); }
void cyl_fh_setfid(FileHandle* h, unsigned char* arr, int len) {
    free(h->fid);
    h->fid = nullptr;
    h->fid_length = 0;
    if (arr && len > 0) {
        h->fid = (unsigned char*)malloc(len);
        memcpy(h->fid, arr, len);
        h->fid_length = len;
    }
}
uint64_t cyl_fh_getfidlength(const FileHandle* h) { return h->fid_length; }
unsigned char* cyl_fh_getfid(const FileHandle* h) { return h->fid; }

// ---- FileMeta
void* cyl_meta_ctor(FileMeta* m) { meta_init(m); return m; }
void* cyl_meta_cctor(FileMeta* m, const FileMeta* o) { meta_copy(m, o); return m; }
void cyl_meta_dtor(FileMeta* m, int) { meta_free(m); }
void cyl_meta_setname(FileMeta* m, const char* v) { setstr(&m->Name, v); }
void cyl_meta_setcomment(FileMeta* m, const char* v) { setstr(&m->Comment, v); }
void cyl_meta_sethomedir(FileMeta* m, const char* v) { setstr(&m->HomeDir, v); }
void cyl_meta_setpath(FileMeta* m, const char* v) { setstr(&m->Path, v); }
void cyl_meta_setthumblink(FileMeta* m, const char* v) { setstr(&m->ThumbLink, v); }
void cyl_meta_setfsid(FileMeta* m, const char* v) { setstr(&m->FSID, v); }
const char* cyl_meta_name(FileMeta* m) { return m->Name; }
const char* cyl_meta_comment(FileMeta* m) { return m->Comment; }
const char* cyl_meta_homedir(FileMeta* m) { return m->HomeDir; }
const char* cyl_meta_path(FileMeta* m) { return m->Path; }
const char* cyl_meta_thumblink(FileMeta* m) { return m->ThumbLink; }
const char* cyl_meta_fsid(FileMeta* m) { return m->FSID; }

// ---- Result
void* cyl_result_ctor(Result* r) { result_init(r); return r; }
void* cyl_result_ctor_meta(Result* r, FileMeta* m) {
    result_init(r);
    meta_copy(&r->FileMetaValue, m);
    r->IsFileMetaValue = true;
    return r;
}
void* cyl_result_ctor_str(Result* r, const char* s) {
    result_init(r);
    result_string(r, str(s));
    return r;
}
void* cyl_result_ctor_err(Result* r, int code, const char* msg) {
    result_init(r);
    result_error(r, code, str(msg));
    r->ErrorCode = code;
    return r;
}
void* cyl_result_ctor_fh(Result* r, FileHandle* h) {
    result_init(r);
    handle_copy(&r->FileHandleValue, h);
    return r;
}
void cyl_result_dtor(Result* r, int) { result_free(r); }
// Returned by value: constructs a copy into the caller's storage.
void cyl_result_getfilemetaat(Result* r, FileMeta* ret, int i) {
    if (i >= 0 && (size_t)i < r->metas.size())
        meta_copy(ret, &r->metas[i]);
    else
        meta_init(ret);
}
int cyl_result_filemetaarrayvaluelength(Result* r) { return (int)r->metas.size(); }
const char* cyl_result_errormessage(Result* r) { return r->ErrorMessage; }
const char* cyl_result_stringvalue(Result* r) { return r->StVal; }

// ---- NbtServer / NbtServerList
void* cyl_nbt_ctor(NbtServer* s, const char* hn, const char* ip) { s->HostName = dupstr(hn); s->IP = dupstr(ip); return s; }
void* cyl_nbt_cctor(NbtServer* s, const NbtServer* o) { s->HostName = dupstr(o->HostName); s->IP = dupstr(o->IP); return s; }
void cyl_nbt_dtor(NbtServer* s, int) { free(s->HostName); free(s->IP); s->HostName = s->IP = nullptr; }
void* cyl_nbtlist_ctor(NbtServerList* l) { nbtlist_init(l); return l; }
void cyl_nbtlist_dtor(NbtServerList* l, int) { nbtlist_free(l); }
void cyl_nbtlist_add(NbtServerList* l, const char* hn, const char* ip) { nbtlist_add(l, hn, ip); }
const char* cyl_nbtlist_gethostname(NbtServerList* l, int i) {
    return (i >= 0 && (size_t)i < l->list.size()) ? l->list[i].HostName : nullptr;
}
const char* cyl_nbtlist_getip(NbtServerList* l, int i) {
    return (i >= 0 && (size_t)i < l->list.size()) ? l->list[i].IP : nullptr;
}
int cyl_nbtlist_length(NbtServerList* l) { return (int)l->list.size(); }

}  // extern "C"
