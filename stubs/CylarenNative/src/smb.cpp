// Stand-in for the CylarenNative library (not in the repo), written for this project: the SMB
// part, on libsmbclient. "/" lists the shares as folders; "/share/dir..." is a folder on a share.
// Sessions (libsmbclient contexts) are pooled per server and credentials.
#include "native.h"
#include "pool.h"

#include <libsmbclient.h>

#include <cerrno>
#include <cstdio>
#include <cstring>
#include <fcntl.h>
#include <mutex>
#include <sys/stat.h>
#include <sys/time.h>
#include <unistd.h>
#include <vector>

namespace cyl {
namespace {

// libsmbclient as packaged here has no thread support, so calls into it are serialized; callbacks
// into the caller run outside this lock.
std::mutex g_smb;

const size_t CHUNK = 1024 * 1024;
const size_t READ_CHUNK = 64 * 1024;

struct SmbSession {
    std::string key;
    unsigned gen = 0;
    std::string user, pass, domain;
    SMBCCTX* ctx = nullptr;
    ~SmbSession() {
        if (ctx) {
            std::lock_guard<std::mutex> g(g_smb);
            smbc_free_context(ctx, 1);
        }
    }
};

Pool<SmbSession> g_pool;

void auth_fn(SMBCCTX* c, const char*, const char*, char* wg, int wglen, char* un, int unlen, char* pw, int pwlen) {
    auto* s = (SmbSession*)smbc_getOptionUserData(c);
    if (!s) return;
    if (!s->domain.empty()) snprintf(wg, wglen, "%s", s->domain.c_str());
    snprintf(un, unlen, "%s", s->user.c_str());
    snprintf(pw, pwlen, "%s", s->pass.c_str());
}

struct Lease {
    SmbSession* s = nullptr;
    bool ok = true;
    ~Lease() { g_pool.Give(s, ok); }
};

std::string server_of(const Config& c) {
    std::string host = nbt_resolve(str(c.Host));
    if (host.find(':') != std::string::npos) host = "[" + host + "]";
    if (c.Port) host += ":" + std::to_string(c.Port);
    return host;
}

std::string encode(const std::string& p) {
    static const char* hex = "0123456789ABCDEF";
    std::string out;
    for (unsigned char ch : p) {
        if (isalnum(ch) || ch == '/' || ch == '-' || ch == '.' || ch == '_' || ch == '~') {
            out += (char)ch;
        } else {
            out += '%';
            out += hex[ch >> 4];
            out += hex[ch & 15];
        }
    }
    return out;
}

std::string url(const Config& c, const std::string& path) {
    return "smb://" + server_of(c) + encode(path.empty() ? "/" : path);
}

bool acquire(const Config& c, Lease& l, Result* r) {
    std::string user = str(c.UserName), dom = str(c.Domain), pass = str(c.Password);
    size_t bs = user.find('\\');
    if (bs != std::string::npos) {
        dom = user.substr(0, bs);
        user = user.substr(bs + 1);
    }
    std::string key = server_of(c) + "\n" + dom + "\n" + user + "\n" + pass;
    l.s = g_pool.Take(key);
    if (l.s) return true;

    auto* s = new SmbSession;
    s->key = key;
    s->gen = g_pool.Gen();
    s->user = user;
    s->pass = pass;
    s->domain = dom;
    std::lock_guard<std::mutex> g(g_smb);
    s->ctx = smbc_new_context();
    if (!s->ctx) {
        int e = errno;
        delete s;
        result_errno(r, e, "smbc_new_context");
        return false;
    }
    smbc_setDebug(s->ctx, 0);
    smbc_setOptionUserData(s->ctx, s);
    smbc_setFunctionAuthDataWithContext(s->ctx, auth_fn);
    smbc_setOptionUseKerberos(s->ctx, 0);
    smbc_setOptionFallbackAfterKerberos(s->ctx, 1);
    // A wrong password must fail, not fall back to an anonymous session.
    smbc_setOptionNoAutoAnonymousLogin(s->ctx, 1);
    smbc_setOptionFullTimeNames(s->ctx, 1);
    if (!smbc_init_context(s->ctx)) {
        int e = errno;
        smbc_free_context(s->ctx, 1);
        s->ctx = nullptr;
        delete s;
        result_errno(r, e, "smbc_init_context");
        return false;
    }
    l.s = s;
    return true;
}

void smb_error(Result* r, int e, const std::string& what, Lease& l) {
    l.ok = false;
    if (e == EACCES || e == EPERM)
        result_error(r, ACCESS_DENIED_ERROR_CODE, "Access denied: " + what);
    else
        result_errno(r, e, what);
}

// "/share/x" has a share and a path below it; "" and "/share" do not.
bool below_share(const std::string& p, Result* r) {
    if (p.size() > 1 && p.find('/', 1) != std::string::npos) return true;
    result_error(r, EINVAL, "Not a path inside a share: " + (p.empty() ? std::string("/") : p));
    return false;
}

int64_t secs(const struct timespec& t) { return (int64_t)t.tv_sec; }

struct SmbFile : OpenFile {
    Lease lease;
    SMBCFILE* f = nullptr;
    void Read(int64_t off, int64_t max, ReadDataFn cb, Result* r) override {
        SMBCCTX* x = lease.s->ctx;
        {
            std::lock_guard<std::mutex> g(g_smb);
            if (smbc_getFunctionLseek(x)(x, f, off, SEEK_SET) < 0) {
                result_errno(r, errno, "lseek");
                return;
            }
        }
        std::vector<unsigned char> buf(READ_CHUNK);
        int64_t done = 0;
        while (done < max) {
            size_t want = READ_CHUNK;
            if ((int64_t)want > max - done) want = (size_t)(max - done);
            ssize_t n;
            int e;
            {
                std::lock_guard<std::mutex> g(g_smb);
                n = smbc_getFunctionRead(x)(x, f, buf.data(), want);
                e = errno;
            }
            if (n < 0) { smb_error(r, e, "read", lease); return; }
            if (n == 0) break;
            done += n;
            if (cb && !cb(buf.data(), (int)n)) break;
        }
    }
    void Close() override {
        std::lock_guard<std::mutex> g(g_smb);
        SMBCCTX* x = lease.s->ctx;
        smbc_getFunctionClose(x)(x, f);
    }
};

bool write_all(int fd, const char* p, size_t n) {
    while (n > 0) {
        ssize_t w = write(fd, p, n);
        if (w < 0) {
            if (errno == EINTR) continue;
            return false;
        }
        p += w;
        n -= w;
    }
    return true;
}

class SmbOps : public Ops {
public:
    void ListDir(const Config& c, const char* path, Result* r) override {
        std::string p = norm_path(path);
        Lease l;
        if (!acquire(c, l, r)) return;
        SMBCCTX* x = l.s->ctx;
        std::string u = url(c, p);
        std::lock_guard<std::mutex> g(g_smb);
        SMBCFILE* d = smbc_getFunctionOpendir(x)(x, u.c_str());
        if (!d) { smb_error(r, errno, p.empty() ? "/" : p, l); return; }
        r->IsFileMetaArrayValue = true;
        if (p.empty()) {
            // The server's share list; only disk shares are folders.
            while (struct smbc_dirent* e = smbc_getFunctionReaddir(x)(x, d)) {
                if (e->smbc_type != SMBC_FILE_SHARE) continue;
                FileMeta m;
                meta_init(&m);
                meta_set(&m.Name, e->name);
                meta_set(&m.Path, "/" + std::string(e->name));
                if (e->comment && *e->comment) meta_set(&m.Comment, e->comment);
                m.Type = e->smbc_type;
                m.IsDir = true;
                r->metas.push_back(m);
            }
        } else {
            while (const struct libsmb_file_info* f = smbc_getFunctionReaddirPlus(x)(x, d)) {
                std::string name = f->name ? f->name : "";
                if (name.empty() || name == "." || name == "..") continue;
                FileMeta m;
                meta_init(&m);
                meta_set(&m.Name, name);
                meta_set(&m.Path, join_path(p, name));
                m.IsDir = (f->attrs & 0x10) != 0;
                m.IsHidden = (f->attrs & 0x02) != 0;
                m.IsReadonly = (f->attrs & 0x01) != 0;
                m.Type = m.IsDir ? SMBC_DIR : SMBC_FILE;
                m.FileSize = m.IsDir ? 0 : (int64_t)f->size;
                m.ModificationTick = secs(f->mtime_ts);
                m.CreationTick = f->btime_ts.tv_sec ? secs(f->btime_ts) : m.ModificationTick;
                r->metas.push_back(m);
            }
        }
        smbc_getFunctionClosedir(x)(x, d);
    }

    void Download(const Config& c, const char* remote, const char* local, uint64_t size, ProgressFn p, Result* r) override {
        std::string rp = norm_path(remote);
        if (!below_share(rp, r)) return;
        Lease l;
        if (!acquire(c, l, r)) return;
        SMBCCTX* x = l.s->ctx;
        std::string u = url(c, rp);
        SMBCFILE* f;
        int64_t total = (int64_t)size;
        {
            std::lock_guard<std::mutex> g(g_smb);
            f = smbc_getFunctionOpen(x)(x, u.c_str(), O_RDONLY, 0);
            if (!f) { smb_error(r, errno, rp, l); return; }
            struct stat st;
            if (smbc_getFunctionFstat(x)(x, f, &st) == 0) total = st.st_size;
        }
        int fd = ::open(local, O_WRONLY | O_CREAT | O_TRUNC, 0644);
        if (fd < 0) {
            result_errno(r, errno, str(local));
            std::lock_guard<std::mutex> g(g_smb);
            smbc_getFunctionClose(x)(x, f);
            return;
        }
        std::vector<char> buf(CHUNK);
        int64_t done = 0;
        bool stop = false;
        while (!r->IsError && !stop) {
            ssize_t n;
            int e;
            {
                std::lock_guard<std::mutex> g(g_smb);
                n = smbc_getFunctionRead(x)(x, f, buf.data(), buf.size());
                e = errno;
            }
            if (n < 0) { smb_error(r, e, rp, l); break; }
            if (n == 0) break;
            if (!write_all(fd, buf.data(), n)) { result_errno(r, errno, str(local)); break; }
            done += n;
            stop = !copy_progress(done, total, p);
        }
        close(fd);
        {
            std::lock_guard<std::mutex> g(g_smb);
            smbc_getFunctionClose(x)(x, f);
        }
        // A cancelled or failed copy leaves no partial file behind.
        if (stop || r->IsError) unlink(local);
    }

    void Upload(const Config& c, const char* remote, const char* local, ProgressFn p, Result* r) override {
        std::string rp = norm_path(remote);
        if (!below_share(rp, r)) return;
        int fd = ::open(local, O_RDONLY);
        if (fd < 0) { result_errno(r, errno, str(local)); return; }
        struct stat st;
        int64_t total = fstat(fd, &st) == 0 ? st.st_size : 0;
        Lease l;
        if (!acquire(c, l, r)) { close(fd); return; }
        SMBCCTX* x = l.s->ctx;
        std::string u = url(c, rp);
        SMBCFILE* f;
        {
            std::lock_guard<std::mutex> g(g_smb);
            f = smbc_getFunctionCreat(x)(x, u.c_str(), 0644);
            if (!f) {
                smb_error(r, errno, rp, l);
                close(fd);
                return;
            }
        }
        std::vector<char> buf(CHUNK);
        int64_t done = 0;
        bool stop = false;
        while (!r->IsError && !stop) {
            ssize_t n = read(fd, buf.data(), buf.size());
            if (n < 0) {
                if (errno == EINTR) continue;
                result_errno(r, errno, str(local));
                break;
            }
            if (n == 0) break;
            ssize_t off = 0;
            while (off < n) {
                ssize_t w;
                int e;
                {
                    std::lock_guard<std::mutex> g(g_smb);
                    w = smbc_getFunctionWrite(x)(x, f, buf.data() + off, n - off);
                    e = errno;
                }
                if (w <= 0) { smb_error(r, w < 0 ? e : EIO, rp, l); break; }
                off += w;
            }
            if (r->IsError) break;
            done += n;
            stop = !copy_progress(done, total, p);
        }
        close(fd);
        std::lock_guard<std::mutex> g(g_smb);
        smbc_getFunctionClose(x)(x, f);
        if (stop || r->IsError) smbc_getFunctionUnlink(x)(x, u.c_str());
    }

    void SetTimes(const Config& c, const char* remote, double ctime, double mtime, Result* r) override {
        std::string rp = norm_path(remote);
        if (!below_share(rp, r)) return;
        Lease l;
        if (!acquire(c, l, r)) return;
        SMBCCTX* x = l.s->ctx;
        std::string u = url(c, rp);
        std::lock_guard<std::mutex> g(g_smb);
        struct timeval tv[2];
        tv[0].tv_sec = tv[1].tv_sec = (time_t)mtime;
        tv[0].tv_usec = tv[1].tv_usec = 0;
        if (smbc_getFunctionUtimes(x)(x, u.c_str(), tv) < 0) { smb_error(r, errno, rp, l); return; }
        // The creation time goes through the DOS attribute; a server that refuses it keeps its own.
        std::string v = std::to_string((long long)ctime);
        smbc_getFunctionSetxattr(x)(x, u.c_str(), "system.dos_attr.CREATE_TIME", v.c_str(), v.size(), 0);
    }

    void Mkdir(const Config& c, const char* path, Result* r) override {
        simple(c, path, r, [](SMBCCTX* x, const char* u) { return smbc_getFunctionMkdir(x)(x, u, 0755); });
    }
    void Unlink(const Config& c, const char* path, Result* r) override {
        simple(c, path, r, [](SMBCCTX* x, const char* u) { return smbc_getFunctionUnlink(x)(x, u); });
    }
    void Rmdir(const Config& c, const char* path, Result* r) override {
        simple(c, path, r, [](SMBCCTX* x, const char* u) { return smbc_getFunctionRmdir(x)(x, u); });
    }

    void Move(const Config& c, const char* from, const char* to, Result* r) override {
        std::string a = norm_path(from), b = norm_path(to);
        if (!below_share(a, r) || !below_share(b, r)) return;
        Lease l;
        if (!acquire(c, l, r)) return;
        SMBCCTX* x = l.s->ctx;
        std::string ua = url(c, a), ub = url(c, b);
        std::lock_guard<std::mutex> g(g_smb);
        if (smbc_getFunctionRename(x)(x, ua.c_str(), x, ub.c_str()) < 0) smb_error(r, errno, a + " -> " + b, l);
    }

    void Open(const Config& c, const char* path, Result* r) override {
        std::string rp = norm_path(path);
        if (!below_share(rp, r)) return;
        auto file = std::make_shared<SmbFile>();
        if (!acquire(c, file->lease, r)) return;
        SMBCCTX* x = file->lease.s->ctx;
        std::string u = url(c, rp);
        struct stat st;
        {
            std::lock_guard<std::mutex> g(g_smb);
            file->f = smbc_getFunctionOpen(x)(x, u.c_str(), O_RDONLY, 0);
            if (!file->f) { smb_error(r, errno, rp, file->lease); return; }
            if (smbc_getFunctionFstat(x)(x, file->f, &st) != 0) st.st_size = 0;
        }
        register_open_file(r, SMB, file, st.st_size);
    }

private:
    template <class F>
    void simple(const Config& c, const char* path, Result* r, F fn) {
        std::string rp = norm_path(path);
        if (!below_share(rp, r)) return;
        Lease l;
        if (!acquire(c, l, r)) return;
        std::string u = url(c, rp);
        std::lock_guard<std::mutex> g(g_smb);
        if (fn(l.s->ctx, u.c_str()) < 0) smb_error(r, errno, rp, l);
    }
};

}  // namespace

Ops* smb_ops() {
    static SmbOps ops;
    return &ops;
}

void smb_clear_pool() { g_pool.Clear(); }

}  // namespace cyl
