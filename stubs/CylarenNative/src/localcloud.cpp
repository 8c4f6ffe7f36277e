// Stand-in for the CylarenNative library (not in the repo), written for this project: the Baidu
// and Aliyun parts. Their servers can't be had, so each works on a local folder named by
// CYLAREN_BAIDU_ROOT or CYLAREN_ALIYUN_ROOT. A file id (FSID) is the item's inode number; the
// root is "root". Baidu addresses items by path ("/dir/file") and downloads by id; Aliyun
// addresses items by id and new items by "parentId/name", as the wrappers do.
#include "native.h"

#include <algorithm>
#include <cctype>
#include <cerrno>
#include <climits>
#include <cstdlib>
#include <cstring>
#include <dirent.h>
#include <fcntl.h>
#include <functional>
#include <map>
#include <mutex>
#include <sys/stat.h>
#include <unistd.h>
#include <vector>

namespace cyl {

bool cloud_root(int proto, std::string* root, Result* r) {
    const char* var = proto == BAIDU ? "CYLAREN_BAIDU_ROOT" : "CYLAREN_ALIYUN_ROOT";
    const char* v = getenv(var);
    char buf[PATH_MAX];
    struct stat st;
    if (!v || !*v || !realpath(v, buf) || stat(buf, &st) != 0 || !S_ISDIR(st.st_mode)) {
        result_error(r, ENOENT, std::string(var) + " does not name a folder");
        return false;
    }
    *root = buf;
    return true;
}

namespace {

const size_t CHUNK = 1024 * 1024;

std::mutex g_ids_lock;
std::map<std::string, std::map<uint64_t, std::string>> g_ids;   // root -> inode -> relative path

std::string full(const std::string& root, const std::string& rel) { return rel.empty() ? root : root + rel; }

bool all_digits(const std::string& s) {
    return !s.empty() && std::all_of(s.begin(), s.end(), [](char ch) { return isdigit((unsigned char)ch); });
}

// rel is "" for the root or "/a/b"; ".." is refused so nothing outside the root is reached.
bool rel_of_path(const char* path, std::string* rel, Result* r) {
    std::string p = norm_path(path);
    if (!p.empty() && p[0] != '/') p = "/" + p;
    if (p == "/" ) p.clear();
    if (("/" + p + "/").find("/../") != std::string::npos) {
        result_error(r, EINVAL, "Bad path: " + p);
        return false;
    }
    *rel = p;
    return true;
}

void walk(const std::string& root, const std::string& rel, const std::function<void(const std::string&, const struct stat&)>& fn) {
    DIR* d = opendir(full(root, rel).c_str());
    if (!d) return;
    while (struct dirent* e = readdir(d)) {
        std::string name = e->d_name;
        if (name == "." || name == "..") continue;
        std::string child = rel + "/" + name;
        struct stat st;
        if (lstat(full(root, child).c_str(), &st) != 0) continue;
        fn(child, st);
        if (S_ISDIR(st.st_mode)) walk(root, child, fn);
    }
    closedir(d);
}

std::string id_of(const std::string& root, const std::string& rel, const struct stat& st) {
    if (rel.empty()) return "root";
    std::lock_guard<std::mutex> g(g_ids_lock);
    g_ids[root][(uint64_t)st.st_ino] = rel;
    return std::to_string((uint64_t)st.st_ino);
}

bool rel_of_id(const std::string& root, const std::string& id, std::string* rel, Result* r) {
    if (id.empty() || id == "root" || id == "/") { rel->clear(); return true; }
    if (!all_digits(id)) { result_error(r, ENOENT, "No such file id: " + id); return false; }
    uint64_t ino = strtoull(id.c_str(), nullptr, 10);
    struct stat st;
    for (int pass = 0; pass < 2; pass++) {
        {
            std::lock_guard<std::mutex> g(g_ids_lock);
            auto& ids = g_ids[root];
            auto it = ids.find(ino);
            if (it != ids.end() && lstat(full(root, it->second).c_str(), &st) == 0 && (uint64_t)st.st_ino == ino) {
                *rel = it->second;
                return true;
            }
            if (pass == 1) break;
            ids.clear();
        }
        walk(root, "", [&](const std::string& child, const struct stat& cst) {
            std::lock_guard<std::mutex> g(g_ids_lock);
            g_ids[root][(uint64_t)cst.st_ino] = child;
        });
    }
    result_error(r, ENOENT, "No such file id: " + id);
    return false;
}

struct Cloud {
    int proto;
    std::string root;

    // An existing item: Baidu by path, Aliyun by id.
    bool item(const char* s, std::string* rel, Result* r) const {
        return proto == BAIDU ? rel_of_path(s, rel, r) : rel_of_id(root, str(s), rel, r);
    }
    // A new item: Baidu by path, Aliyun as "parentId/name".
    bool target(const char* s, std::string* rel, Result* r) const {
        if (proto == BAIDU) return rel_of_path(s, rel, r);
        std::string t = str(s);
        size_t slash = t.find('/');
        std::string name = slash == std::string::npos ? "" : t.substr(slash + 1);
        if (name.empty() || name == "." || name == ".." || name.find('/') != std::string::npos) {
            result_error(r, EINVAL, "Expected parentId/name: " + t);
            return false;
        }
        std::string parent;
        if (!rel_of_id(root, t.substr(0, slash), &parent, r)) return false;
        *rel = parent + "/" + name;
        return true;
    }
    std::string id(const std::string& rel, Result* r) const {
        struct stat st;
        if (lstat(full(root, rel).c_str(), &st) != 0) { result_errno(r, errno, rel); return ""; }
        return id_of(root, rel, st);
    }
};

bool open_cloud(int proto, Cloud* c, Result* r) {
    c->proto = proto;
    return cloud_root(proto, &c->root, r);
}

std::string file_url(const std::string& path) {
    static const char* hex = "0123456789ABCDEF";
    std::string out = "file://";
    for (unsigned char ch : path) {
        if (isalnum(ch) || strchr("/-._~", ch)) {
            out += (char)ch;
        } else {
            out += '%';
            out += hex[ch >> 4];
            out += hex[ch & 15];
        }
    }
    return out;
}

bool is_image(const std::string& name) {
    size_t dot = name.find_last_of('.');
    if (dot == std::string::npos) return false;
    std::string ext = name.substr(dot + 1);
    for (auto& ch : ext) ch = (char)tolower((unsigned char)ch);
    return ext == "jpg" || ext == "jpeg" || ext == "png" || ext == "gif" || ext == "bmp" || ext == "webp";
}

FileMeta make_meta(const Cloud& c, const std::string& rel, const struct stat& lst) {
    struct stat st = lst;
    stat(full(c.root, rel).c_str(), &st);
    std::string name = rel.substr(rel.find_last_of('/') + 1);
    std::string id = id_of(c.root, rel, lst);
    FileMeta m;
    meta_init(&m);
    meta_set(&m.Name, name);
    meta_set(&m.Path, c.proto == BAIDU ? rel : id);
    meta_set(&m.FSID, id);
    m.IsDir = S_ISDIR(st.st_mode);
    m.IsLink = S_ISLNK(lst.st_mode);
    m.IsHidden = name[0] == '.';
    m.IsReadonly = access(full(c.root, rel).c_str(), W_OK) != 0;
    m.FileSize = m.IsDir ? 0 : (int64_t)st.st_size;
    m.ModificationTick = st.st_mtime;
    m.CreationTick = std::min<int64_t>(st.st_ctime, st.st_mtime);
    if (!m.IsDir && is_image(name)) meta_set(&m.ThumbLink, file_url(full(c.root, rel)));
    return m;
}

int remove_tree(const std::string& path) {
    struct stat st;
    if (lstat(path.c_str(), &st) != 0) return -1;
    if (S_ISDIR(st.st_mode)) {
        DIR* d = opendir(path.c_str());
        if (!d) return -1;
        while (struct dirent* e = readdir(d)) {
            std::string name = e->d_name;
            if (name == "." || name == "..") continue;
            if (remove_tree(path + "/" + name) != 0) { closedir(d); return -1; }
        }
        closedir(d);
        return rmdir(path.c_str());
    }
    return unlink(path.c_str());
}

// Copies between two descriptors with progress; false from the callback stops it.
bool copy_fd(int in, int out, int64_t total, ProgressFn p, Result* r, const std::string& what) {
    std::vector<char> buf(CHUNK);
    int64_t done = 0;
    for (;;) {
        ssize_t n = read(in, buf.data(), buf.size());
        if (n < 0 && errno == EINTR) continue;
        if (n < 0) { result_errno(r, errno, what); return false; }
        if (n == 0) return true;
        for (ssize_t off = 0; off < n;) {
            ssize_t w = write(out, buf.data() + off, n - off);
            if (w < 0 && errno == EINTR) continue;
            if (w < 0) { result_errno(r, errno, what); return false; }
            off += w;
        }
        done += n;
        if (!copy_progress(done, total, p)) return false;
    }
}

struct LocalFile : OpenFile {
    int fd = -1;
    void Read(int64_t off, int64_t max, ReadDataFn cb, Result* r) override {
        std::vector<unsigned char> buf(64 * 1024);
        int64_t done = 0;
        while (done < max) {
            size_t want = buf.size();
            if ((int64_t)want > max - done) want = (size_t)(max - done);
            ssize_t n = pread(fd, buf.data(), want, off + done);
            if (n < 0 && errno == EINTR) continue;
            if (n < 0) { result_errno(r, errno, "read"); return; }
            if (n == 0) break;
            done += n;
            if (cb && !cb(buf.data(), (int)n)) break;
        }
    }
    void Close() override { close(fd); }
};

class CloudOps : public Ops {
public:
    explicit CloudOps(int proto) : proto_(proto) {}

    void ListDir(const Config&, const char* path, Result* r) override {
        Cloud c;
        std::string rel;
        if (!open_cloud(proto_, &c, r) || !c.item(path, &rel, r)) return;
        DIR* d = opendir(full(c.root, rel).c_str());
        if (!d) { result_errno(r, errno, str(path)); return; }
        r->IsFileMetaArrayValue = true;
        while (struct dirent* e = readdir(d)) {
            std::string name = e->d_name;
            if (name == "." || name == "..") continue;
            struct stat st;
            if (lstat(full(c.root, rel + "/" + name).c_str(), &st) != 0) continue;
            r->metas.push_back(make_meta(c, rel + "/" + name, st));
        }
        closedir(d);
    }

    void Download(const Config&, const char* remote, const char* local, uint64_t, ProgressFn p, Result* r) override {
        Cloud c;
        std::string rel, id = str(remote);
        if (!open_cloud(proto_, &c, r)) return;
        // Both wrappers download by FSID; Baidu metadata without one carries a path instead.
        bool ok = proto_ == BAIDU && !all_digits(id) ? rel_of_path(remote, &rel, r) : rel_of_id(c.root, id, &rel, r);
        if (!ok) return;
        int in = open(full(c.root, rel).c_str(), O_RDONLY);
        if (in < 0) { result_errno(r, errno, id); return; }
        struct stat st;
        fstat(in, &st);
        if (S_ISDIR(st.st_mode)) { close(in); result_errno(r, EISDIR, id); return; }
        int out = open(local, O_WRONLY | O_CREAT | O_TRUNC, 0644);
        if (out < 0) { result_errno(r, errno, str(local)); close(in); return; }
        bool done = copy_fd(in, out, st.st_size, p, r, str(local));
        close(in);
        close(out);
        if (!done) unlink(local);
    }

    void Upload(const Config&, const char* remote, const char* local, ProgressFn p, Result* r) override {
        Cloud c;
        std::string rel;
        if (!open_cloud(proto_, &c, r) || !c.target(remote, &rel, r)) return;
        int in = open(local, O_RDONLY);
        if (in < 0) { result_errno(r, errno, str(local)); return; }
        struct stat st;
        fstat(in, &st);
        std::string dst = full(c.root, rel);
        int out = open(dst.c_str(), O_WRONLY | O_CREAT | O_TRUNC, 0644);
        if (out < 0) { result_errno(r, errno, str(remote)); close(in); return; }
        bool done = copy_fd(in, out, st.st_size, p, r, str(remote));
        close(in);
        close(out);
        if (!done) { unlink(dst.c_str()); return; }
        std::string id = c.id(rel, r);
        if (!r->IsError) result_string(r, id);
    }

    void SetTimes(const Config&, const char* remote, double, double mtime, Result* r) override {
        Cloud c;
        std::string rel;
        if (!open_cloud(proto_, &c, r) || !c.item(remote, &rel, r)) return;
        struct timespec ts[2];
        ts[0].tv_sec = ts[1].tv_sec = (time_t)mtime;
        ts[0].tv_nsec = ts[1].tv_nsec = 0;
        if (utimensat(AT_FDCWD, full(c.root, rel).c_str(), ts, 0) != 0) result_errno(r, errno, str(remote));
    }

    void Mkdir(const Config&, const char* path, Result* r) override {
        Cloud c;
        std::string rel;
        if (!open_cloud(proto_, &c, r) || !c.target(path, &rel, r)) return;
        if (mkdir(full(c.root, rel).c_str(), 0755) != 0) { result_errno(r, errno, str(path)); return; }
        std::string id = c.id(rel, r);
        if (!r->IsError) result_string(r, id);
    }

    void Unlink(const Config&, const char* path, Result* r) override {
        Cloud c;
        std::string rel;
        if (!open_cloud(proto_, &c, r) || !c.item(path, &rel, r)) return;
        if (rel.empty() || unlink(full(c.root, rel).c_str()) != 0) result_errno(r, rel.empty() ? EPERM : errno, str(path));
    }

    // A cloud deletes a folder with everything in it.
    void Rmdir(const Config&, const char* path, Result* r) override {
        Cloud c;
        std::string rel;
        if (!open_cloud(proto_, &c, r) || !c.item(path, &rel, r)) return;
        if (rel.empty() || remove_tree(full(c.root, rel)) != 0) result_errno(r, rel.empty() ? EPERM : errno, str(path));
    }

    void Move(const Config&, const char* from, const char* to, Result* r) override {
        Cloud c;
        std::string a, b;
        if (!open_cloud(proto_, &c, r) || !c.item(from, &a, r) || !c.target(to, &b, r)) return;
        std::string fa = full(c.root, a), fb = full(c.root, b);
        struct stat st;
        if (a.empty()) { result_errno(r, EPERM, str(from)); return; }
        if (fa == fb) return;
        if (lstat(fb.c_str(), &st) == 0) { result_errno(r, EEXIST, str(to)); return; }
        if (rename(fa.c_str(), fb.c_str()) != 0) result_errno(r, errno, str(from) + " -> " + str(to));
    }

    void Open(const Config&, const char* path, Result* r) override {
        Cloud c;
        std::string rel;
        if (!open_cloud(proto_, &c, r) || !c.item(path, &rel, r)) return;
        auto f = std::make_shared<LocalFile>();
        f->fd = open(full(c.root, rel).c_str(), O_RDONLY);
        if (f->fd < 0) { result_errno(r, errno, str(path)); return; }
        struct stat st;
        fstat(f->fd, &st);
        register_open_file(r, proto_, f, st.st_size);
    }

private:
    int proto_;
};

}  // namespace

Ops* cloud_ops(int proto) {
    static CloudOps baidu(BAIDU), aliyun(ALIYUN);
    return proto == BAIDU ? &baidu : &aliyun;
}

// Names containing key (case-insensitive), anywhere below start.
void cloud_search(int proto, const char* start, const char* key, Result* r) {
    Cloud c;
    std::string rel;
    if (!open_cloud(proto, &c, r) || !c.item(start, &rel, r)) return;
    std::string k = str(key);
    std::transform(k.begin(), k.end(), k.begin(), [](unsigned char ch) { return (char)tolower(ch); });
    r->IsFileMetaArrayValue = true;
    walk(c.root, rel, [&](const std::string& child, const struct stat& st) {
        std::string name = child.substr(child.find_last_of('/') + 1);
        std::transform(name.begin(), name.end(), name.begin(), [](unsigned char ch) { return (char)tolower(ch); });
        if (name.find(k) != std::string::npos) r->metas.push_back(make_meta(c, child, st));
    });
}

// Baidu hands the player a playlist, Aliyun a URL; here both lead to the local file.
void cloud_playlist(int proto, const char* path, bool, Result* r) {
    Cloud c;
    std::string rel;
    if (!open_cloud(proto, &c, r) || !c.item(path, &rel, r)) return;
    struct stat st;
    std::string f = full(c.root, rel);
    if (stat(f.c_str(), &st) != 0) { result_errno(r, errno, str(path)); return; }
    if (S_ISDIR(st.st_mode)) { result_errno(r, EISDIR, str(path)); return; }
    if (proto == ALIYUN) {
        result_string(r, file_url(f));
        return;
    }
    std::string name = rel.substr(rel.find_last_of('/') + 1);
    result_string(r, "#EXTM3U\n#EXTINF:-1," + name + "\n" + file_url(f) + "\n");
}

}  // namespace cyl
