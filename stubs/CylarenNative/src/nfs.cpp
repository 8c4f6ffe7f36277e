// Stand-in for the CylarenNative library (not in the repo), written for this project: the NFS
// part, on libnfs with NFSv3. "" lists the server's exports as folders; "/export/dir..." is a
// folder on the export whose path is the longest prefix. The server is Config's host; a non-zero
// Config port is the NFS port, and CYLAREN_NFS_MOUNTPORT names the MOUNT port when there is no
// reachable portmapper.
#include "native.h"
#include "pool.h"

#include <nfsc/libnfs.h>
#include <nfsc/libnfs-raw.h>
#include <nfsc/libnfs-raw-mount.h>
#include <nfsc/libnfs-raw-nfs.h>

#include <cerrno>
#include <chrono>
#include <cstdlib>
#include <cstring>
#include <fcntl.h>
#include <map>
#include <mutex>
#include <poll.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <unistd.h>
#include <vector>

namespace cyl {
namespace {

const uint64_t CHUNK = 1024 * 1024;
const int TIMEOUT_MS = 30000;

struct Server {
    std::string host;
    int nfsport = 0;
    int mountport = 0;
    std::string id() const { return host + ":" + std::to_string(nfsport) + ":" + std::to_string(mountport); }
};

Server server_of(const Config& c) {
    Server s;
    s.host = str(c.Host);
    s.nfsport = (int)c.Port;
    if (const char* mp = getenv("CYLAREN_NFS_MOUNTPORT")) s.mountport = atoi(mp);
    return s;
}

struct NfsSession {
    std::string key;
    unsigned gen = 0;
    struct nfs_context* nfs = nullptr;
    ~NfsSession() {
        if (nfs) nfs_destroy_context(nfs);
    }
};

Pool<NfsSession> g_pool;

struct Lease {
    NfsSession* s = nullptr;
    bool ok = true;
    ~Lease() { g_pool.Give(s, ok); }
};

// ---- export list (MOUNT3 EXPORT), cached per server until the pool is cleared
std::mutex g_exports_lock;
std::map<std::string, std::vector<std::string>> g_exports;

struct Call {
    bool done = false;
    int status = RPC_STATUS_ERROR;
    std::string error;
    std::vector<std::string> exports;
};

void connect_cb(struct rpc_context*, int status, void* data, void* priv) {
    auto* c = (Call*)priv;
    c->done = true;
    c->status = status;
    if (status != RPC_STATUS_SUCCESS && data) c->error = (const char*)data;
}

void export_cb(struct rpc_context*, int status, void* data, void* priv) {
    auto* c = (Call*)priv;
    c->done = true;
    c->status = status;
    if (status == RPC_STATUS_SUCCESS) {
        for (exportnode* e = data ? *(exports*)data : nullptr; e; e = e->ex_next)
            if (e->ex_dir) c->exports.push_back(e->ex_dir);
    } else if (data) {
        c->error = (const char*)data;
    }
}

bool wait_call(struct rpc_context* rpc, Call* c) {
    auto end = std::chrono::steady_clock::now() + std::chrono::milliseconds(TIMEOUT_MS);
    while (!c->done) {
        if (std::chrono::steady_clock::now() > end) {
            c->error = "timed out";
            return false;
        }
        struct pollfd pfd;
        pfd.fd = rpc_get_fd(rpc);
        pfd.events = rpc_which_events(rpc);
        pfd.revents = 0;
        if (poll(&pfd, 1, 100) < 0 && errno != EINTR) return false;
        if (rpc_service(rpc, pfd.revents) < 0) {
            if (c->error.empty()) c->error = str(rpc_get_error(rpc));
            return false;
        }
    }
    return c->status == RPC_STATUS_SUCCESS;
}

bool list_exports(const Server& s, std::vector<std::string>* out, Result* r, bool cached = true) {
    if (cached) {
        std::lock_guard<std::mutex> g(g_exports_lock);
        auto it = g_exports.find(s.id());
        if (it != g_exports.end()) { *out = it->second; return true; }
    }
    struct rpc_context* rpc = rpc_init_context();
    if (!rpc) { result_errno(r, ENOMEM, "rpc_init_context"); return false; }
    Call conn, exp;
    int rc = s.mountport
        ? rpc_connect_port_async(rpc, s.host.c_str(), s.mountport, MOUNT_PROGRAM, MOUNT_V3, connect_cb, &conn)
        : rpc_connect_program_async(rpc, s.host.c_str(), MOUNT_PROGRAM, MOUNT_V3, connect_cb, &conn);
    bool ok = rc == 0 && wait_call(rpc, &conn) &&
              rpc_mount3_export_async(rpc, export_cb, &exp) == 0 && wait_call(rpc, &exp);
    std::string err = !conn.error.empty() ? conn.error : !exp.error.empty() ? exp.error : str(rpc_get_error(rpc));
    rpc_destroy_context(rpc);
    if (!ok) {
        result_error(r, EHOSTUNREACH, "Cannot list the exports of " + s.host + ": " + err);
        return false;
    }
    *out = exp.exports;
    std::lock_guard<std::mutex> g(g_exports_lock);
    g_exports[s.id()] = exp.exports;
    return true;
}

std::string nfs_norm(const char* p) {
    std::string n = norm_path(p);
    if (!n.empty() && n[0] != '/') n = "/" + n;
    return n;
}

// Splits "/export/dir/x" into the export and the path inside it ("/" for the export's root).
bool resolve(const Server& s, const std::string& p, std::string* exp, std::string* rest, Result* r) {
    exp->clear();
    // The cached list first; when no export matches, the server is asked again.
    for (int pass = 0; pass < 2 && exp->empty(); pass++) {
        std::vector<std::string> exports;
        if (!list_exports(s, &exports, r, pass == 0)) return false;
        for (auto e : exports) {
            while (e.size() > 1 && e.back() == '/') e.pop_back();
            bool match = e == "/" || p == e || (p.size() > e.size() && p.compare(0, e.size(), e) == 0 && p[e.size()] == '/');
            if (match && e.size() > exp->size()) *exp = e;
        }
    }
    if (exp->empty()) {
        result_error(r, ENOENT, "No export of " + s.host + " holds " + p);
        return false;
    }
    *rest = *exp == "/" ? p : p.substr(exp->size());
    if (rest->empty()) *rest = "/";
    return true;
}

bool acquire(const Server& s, const std::string& exp, Lease& l, Result* r) {
    std::string key = s.id() + "\n" + exp;
    // A pooled mount whose root handle went stale (the server was restarted) is replaced.
    while ((l.s = g_pool.Take(key)) != nullptr) {
        struct nfs_stat_64 st;
        if (nfs_stat64(l.s->nfs, "/", &st) == 0) return true;
        delete l.s;
        l.s = nullptr;
    }
    auto* ns = new NfsSession;
    ns->key = key;
    ns->gen = g_pool.Gen();
    ns->nfs = nfs_init_context();
    if (!ns->nfs) {
        delete ns;
        result_errno(r, ENOMEM, "nfs_init_context");
        return false;
    }
    nfs_set_timeout(ns->nfs, TIMEOUT_MS);
    // The URL form is how libnfs 4.0.0 takes the version and the ports.
    std::string u = "nfs://" + s.host + exp + "?version=3";
    if (s.nfsport) u += "&nfsport=" + std::to_string(s.nfsport);
    if (s.mountport) u += "&mountport=" + std::to_string(s.mountport);
    struct nfs_url* url = nfs_parse_url_dir(ns->nfs, u.c_str());
    if (!url) {
        result_error(r, EINVAL, "Bad NFS address " + u + ": " + str(nfs_get_error(ns->nfs)));
        delete ns;
        return false;
    }
    int rc = nfs_mount(ns->nfs, url->server, url->path);
    nfs_destroy_url(url);
    if (rc < 0) {
        int e = -rc;
        result_error(r, e == EACCES || e == EPERM ? ACCESS_DENIED_ERROR_CODE : e,
                     "Cannot mount " + s.host + ":" + exp + ": " + str(nfs_get_error(ns->nfs)));
        delete ns;
        return false;
    }
    l.s = ns;
    return true;
}

// Resolves a path and leases a session mounted on its export.
bool open_path(const Config& c, const char* path, Lease& l, std::string* p, std::string* rest, Result* r) {
    Server s = server_of(c);
    *p = nfs_norm(path);
    if (p->empty()) {
        result_error(r, EINVAL, "Not a path inside an export: /");
        return false;
    }
    std::string exp;
    return resolve(s, *p, &exp, rest, r) && acquire(s, exp, l, r);
}

void nfs_error(Result* r, int rc, const std::string& what, Lease& l) {
    l.ok = false;
    std::string msg = str(l.s ? nfs_get_error(l.s->nfs) : nullptr);
    result_error(r, -rc, what + ": " + (msg.empty() ? std::string(strerror(-rc)) : msg));
}

struct NfsFile : OpenFile {
    Lease lease;
    struct nfsfh* fh = nullptr;
    void Read(int64_t off, int64_t max, ReadDataFn cb, Result* r) override {
        struct nfs_context* nfs = lease.s->nfs;
        uint64_t chunk = std::min<uint64_t>(64 * 1024, nfs_get_readmax(nfs));
        std::vector<unsigned char> buf(chunk);
        int64_t done = 0;
        while (done < max) {
            uint64_t want = chunk;
            if ((int64_t)want > max - done) want = (uint64_t)(max - done);
            int n = nfs_pread(nfs, fh, off + done, want, buf.data());
            if (n < 0) { nfs_error(r, n, "read", lease); return; }
            if (n == 0) break;
            done += n;
            if (cb && !cb(buf.data(), n)) break;
        }
    }
    void Close() override { nfs_close(lease.s->nfs, fh); }
};

class NfsOps : public Ops {
public:
    void ListDir(const Config& c, const char* path, Result* r) override {
        std::string p = nfs_norm(path);
        if (p.empty()) {
            std::vector<std::string> exports;
            if (!list_exports(server_of(c), &exports, r)) return;
            r->IsFileMetaArrayValue = true;
            for (auto& e : exports) {
                FileMeta m;
                meta_init(&m);
                meta_set(&m.Name, e.size() > 1 ? e.substr(1) : e);
                meta_set(&m.Path, e);
                m.IsDir = true;
                m.Type = NF3DIR;
                r->metas.push_back(m);
            }
            return;
        }
        Lease l;
        std::string rest;
        if (!open_path(c, path, l, &p, &rest, r)) return;
        struct nfsdir* dir = nullptr;
        int rc = nfs_opendir(l.s->nfs, rest.c_str(), &dir);
        if (rc < 0) { nfs_error(r, rc, p, l); return; }
        r->IsFileMetaArrayValue = true;
        while (struct nfsdirent* e = nfs_readdir(l.s->nfs, dir)) {
            std::string name = e->name ? e->name : "";
            if (name.empty() || name == "." || name == "..") continue;
            FileMeta m;
            meta_init(&m);
            meta_set(&m.Name, name);
            meta_set(&m.Path, join_path(p, name));
            m.Type = e->type;
            m.IsDir = e->type == NF3DIR;
            m.IsLink = e->type == NF3LNK;
            m.IsHidden = name[0] == '.';
            m.IsReadonly = (e->mode & 0222) == 0;
            m.FileSize = m.IsDir ? 0 : (int64_t)e->size;
            m.ModificationTick = e->mtime.tv_sec;
            // NFSv3 has no birth time; the older of change and modification time stands in.
            m.CreationTick = std::min<int64_t>(e->ctime.tv_sec, e->mtime.tv_sec);
            r->metas.push_back(m);
        }
        nfs_closedir(l.s->nfs, dir);
    }

    void Download(const Config& c, const char* remote, const char* local, uint64_t size, ProgressFn p, Result* r) override {
        Lease l;
        std::string rp, rest;
        if (!open_path(c, remote, l, &rp, &rest, r)) return;
        struct nfs_context* nfs = l.s->nfs;
        struct nfsfh* fh = nullptr;
        int rc = nfs_open(nfs, rest.c_str(), O_RDONLY, &fh);
        if (rc < 0) { nfs_error(r, rc, rp, l); return; }
        struct nfs_stat_64 st;
        int64_t total = nfs_fstat64(nfs, fh, &st) == 0 ? (int64_t)st.nfs_size : (int64_t)size;
        int fd = ::open(local, O_WRONLY | O_CREAT | O_TRUNC, 0644);
        if (fd < 0) {
            result_errno(r, errno, str(local));
            nfs_close(nfs, fh);
            return;
        }
        uint64_t chunk = std::min<uint64_t>(CHUNK, nfs_get_readmax(nfs));
        std::vector<char> buf(chunk);
        int64_t done = 0;
        bool stop = false;
        while (!r->IsError && !stop) {
            int n = nfs_pread(nfs, fh, done, chunk, buf.data());
            if (n < 0) { nfs_error(r, n, rp, l); break; }
            if (n == 0) break;
            for (int off = 0; off < n;) {
                ssize_t w = write(fd, buf.data() + off, n - off);
                if (w < 0 && errno == EINTR) continue;
                if (w < 0) { result_errno(r, errno, str(local)); break; }
                off += w;
            }
            done += n;
            stop = !r->IsError && !copy_progress(done, total, p);
        }
        close(fd);
        nfs_close(nfs, fh);
        // A cancelled or failed copy leaves no partial file behind.
        if (stop || r->IsError) unlink(local);
    }

    void Upload(const Config& c, const char* remote, const char* local, ProgressFn p, Result* r) override {
        int fd = ::open(local, O_RDONLY);
        if (fd < 0) { result_errno(r, errno, str(local)); return; }
        struct stat lst;
        int64_t total = fstat(fd, &lst) == 0 ? lst.st_size : 0;
        Lease l;
        std::string rp, rest;
        if (!open_path(c, remote, l, &rp, &rest, r)) { close(fd); return; }
        struct nfs_context* nfs = l.s->nfs;
        struct nfsfh* fh = nullptr;
        int rc = nfs_create(nfs, rest.c_str(), O_TRUNC, 0644, &fh);
        if (rc < 0) { nfs_error(r, rc, rp, l); close(fd); return; }
        uint64_t chunk = std::min<uint64_t>(CHUNK, nfs_get_writemax(nfs));
        std::vector<char> buf(chunk);
        int64_t done = 0;
        bool stop = false;
        while (!r->IsError && !stop) {
            ssize_t n = read(fd, buf.data(), chunk);
            if (n < 0 && errno == EINTR) continue;
            if (n < 0) { result_errno(r, errno, str(local)); break; }
            if (n == 0) break;
            for (ssize_t off = 0; off < n;) {
                int w = nfs_pwrite(nfs, fh, done + off, n - off, buf.data() + off);
                if (w <= 0) { nfs_error(r, w < 0 ? w : -EIO, rp, l); break; }
                off += w;
            }
            if (r->IsError) break;
            done += n;
            stop = !copy_progress(done, total, p);
        }
        close(fd);
        nfs_close(nfs, fh);
        if (stop || r->IsError) nfs_unlink(nfs, rest.c_str());
    }

    void SetTimes(const Config& c, const char* remote, double, double mtime, Result* r) override {
        Lease l;
        std::string rp, rest;
        if (!open_path(c, remote, l, &rp, &rest, r)) return;
        // NFSv3 keeps no creation time; access and modification time are set.
        struct timeval tv[2];
        tv[0].tv_sec = tv[1].tv_sec = (time_t)mtime;
        tv[0].tv_usec = tv[1].tv_usec = 0;
        int rc = nfs_utimes(l.s->nfs, rest.c_str(), tv);
        if (rc < 0) nfs_error(r, rc, rp, l);
    }

    void Mkdir(const Config& c, const char* path, Result* r) override {
        simple(c, path, r, [](struct nfs_context* n, const char* p) { return nfs_mkdir(n, p); });
    }
    void Unlink(const Config& c, const char* path, Result* r) override {
        simple(c, path, r, [](struct nfs_context* n, const char* p) { return nfs_unlink(n, p); });
    }
    void Rmdir(const Config& c, const char* path, Result* r) override {
        simple(c, path, r, [](struct nfs_context* n, const char* p) { return nfs_rmdir(n, p); });
    }

    void Move(const Config& c, const char* from, const char* to, Result* r) override {
        Server s = server_of(c);
        std::string a = nfs_norm(from), b = nfs_norm(to), ea, ra, eb, rb;
        if (a.empty() || b.empty()) { result_error(r, EINVAL, "Not a path inside an export"); return; }
        if (!resolve(s, a, &ea, &ra, r) || !resolve(s, b, &eb, &rb, r)) return;
        if (ea != eb) { result_errno(r, EXDEV, a + " -> " + b); return; }
        Lease l;
        if (!acquire(s, ea, l, r)) return;
        int rc = nfs_rename(l.s->nfs, ra.c_str(), rb.c_str());
        if (rc < 0) nfs_error(r, rc, a + " -> " + b, l);
    }

    void Open(const Config& c, const char* path, Result* r) override {
        auto file = std::make_shared<NfsFile>();
        std::string rp, rest;
        if (!open_path(c, path, file->lease, &rp, &rest, r)) return;
        int rc = nfs_open(file->lease.s->nfs, rest.c_str(), O_RDONLY, &file->fh);
        if (rc < 0) { nfs_error(r, rc, rp, file->lease); return; }
        struct nfs_stat_64 st;
        int64_t size = nfs_fstat64(file->lease.s->nfs, file->fh, &st) == 0 ? (int64_t)st.nfs_size : 0;
        register_open_file(r, NFS, file, size);
    }

private:
    template <class F>
    void simple(const Config& c, const char* path, Result* r, F fn) {
        Lease l;
        std::string rp, rest;
        if (!open_path(c, path, l, &rp, &rest, r)) return;
        int rc = fn(l.s->nfs, rest.c_str());
        if (rc < 0) nfs_error(r, rc, rp, l);
    }
};

}  // namespace

Ops* nfs_ops() {
    static NfsOps ops;
    return &ops;
}

void nfs_clear_pool() {
    g_pool.Clear();
    std::lock_guard<std::mutex> g(g_exports_lock);
    g_exports.clear();
}

}  // namespace cyl
