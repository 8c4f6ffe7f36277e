// Stand-in for the CylarenNative library (not in the repo), written for this project: NetBIOS
// discovery. With scanning allowed (SmbParams), a node status query (RFC 1002, UDP 137) goes to
// each address of the /24 of the local address SmbParams gave, and nowhere else; the names that
// answer are kept in a cache of host name and IP.
#include "native.h"

#include <arpa/inet.h>
#include <cerrno>
#include <chrono>
#include <cstring>
#include <ctime>
#include <map>
#include <mutex>
#include <netinet/in.h>
#include <poll.h>
#include <strings.h>
#include <sys/socket.h>
#include <unistd.h>

namespace cyl {
namespace {

std::mutex g_lock;
bool g_allowscan = false;
std::string g_localip;
std::map<std::string, std::string> g_cache;   // IP -> host name
std::mutex g_scan_lock;                        // one scan at a time

const int WAIT_MS = 1500;

// A node status request for "*": the name is first-level encoded (RFC 1002 4.1).
std::string node_status_request(uint16_t id) {
    std::string p;
    p += (char)(id >> 8);
    p += (char)(id & 0xff);
    p += std::string("\x00\x00\x00\x01\x00\x00\x00\x00\x00\x00", 10);
    p += (char)32;
    unsigned char name[16] = {'*'};
    for (unsigned char ch : name) {
        p += (char)('A' + (ch >> 4));
        p += (char)('A' + (ch & 15));
    }
    p += std::string("\x00\x00\x21\x00\x01", 5);   // end of name, NBSTAT, IN
    return p;
}

// Picks the host name out of a node status response: the server service (<20>) or, failing
// that, the workstation name (<00>), never a group name.
std::string parse_node_status(const unsigned char* b, size_t n) {
    if (n < 12 || !(b[2] & 0x80)) return "";
    size_t i = 12;
    while (i < n && b[i] != 0) {
        if ((b[i] & 0xc0) == 0xc0) { i += 1; break; }
        i += b[i] + 1;
    }
    i += 1;
    if (i + 10 > n || b[i] != 0x00 || b[i + 1] != 0x21) return "";
    i += 10;   // type, class, ttl, rdlength
    if (i >= n) return "";
    int count = b[i++];
    std::string server, workstation;
    for (int k = 0; k < count && i + 18 <= n; k++, i += 18) {
        bool group = (b[i + 16] & 0x80) != 0;
        unsigned char suffix = b[i + 15];
        std::string name((const char*)b + i, 15);
        while (!name.empty() && (name.back() == ' ' || name.back() == '\0')) name.pop_back();
        if (group || name.empty()) continue;
        if (suffix == 0x20 && server.empty()) server = name;
        if (suffix == 0x00 && workstation.empty()) workstation = name;
    }
    return server.empty() ? workstation : server;
}

}  // namespace

void nbt_set_params(bool allowscan, const char* localip) {
    std::lock_guard<std::mutex> g(g_lock);
    g_allowscan = allowscan;
    g_localip = str(localip);
}

// Scans the /24; with cache set the answers go into the cache, and with out set they are
// listed there too.
void nbt_discover(bool cache, NbtServerList* out) {
    bool allow;
    std::string local;
    {
        std::lock_guard<std::mutex> g(g_lock);
        allow = g_allowscan;
        local = g_localip;
    }
    struct in_addr base;
    if (!allow || inet_pton(AF_INET, local.c_str(), &base) != 1) return;
    std::lock_guard<std::mutex> scan(g_scan_lock);

    int s = socket(AF_INET, SOCK_DGRAM | SOCK_CLOEXEC, 0);
    if (s < 0) return;
    uint32_t net = ntohl(base.s_addr) & 0xffffff00u;
    uint16_t id = (uint16_t)(getpid() ^ time(nullptr));
    for (uint32_t host = 1; host < 255; host++) {
        struct sockaddr_in to = {};
        to.sin_family = AF_INET;
        to.sin_port = htons(137);
        to.sin_addr.s_addr = htonl(net | host);
        std::string req = node_status_request((uint16_t)(id + host));
        sendto(s, req.data(), req.size(), 0, (struct sockaddr*)&to, sizeof(to));
    }

    std::map<std::string, std::string> found;
    auto end = std::chrono::steady_clock::now() + std::chrono::milliseconds(WAIT_MS);
    for (;;) {
        int left = (int)std::chrono::duration_cast<std::chrono::milliseconds>(end - std::chrono::steady_clock::now()).count();
        if (left <= 0) break;
        struct pollfd pfd = {s, POLLIN, 0};
        if (poll(&pfd, 1, left) <= 0) continue;
        unsigned char buf[1500];
        struct sockaddr_in from = {};
        socklen_t fl = sizeof(from);
        ssize_t n = recvfrom(s, buf, sizeof(buf), 0, (struct sockaddr*)&from, &fl);
        if (n <= 0 || (ntohl(from.sin_addr.s_addr) & 0xffffff00u) != net) continue;
        std::string name = parse_node_status(buf, (size_t)n);
        if (name.empty()) continue;
        char ip[INET_ADDRSTRLEN];
        inet_ntop(AF_INET, &from.sin_addr, ip, sizeof(ip));
        found[ip] = name;
    }
    close(s);

    if (cache) {
        std::lock_guard<std::mutex> g(g_lock);
        for (auto& kv : found) g_cache[kv.first] = kv.second;
    }
    if (out)
        for (auto& kv : found) nbtlist_add(out, kv.second.c_str(), kv.first.c_str());
}

void nbt_read_cache(NbtServerList* out) {
    std::lock_guard<std::mutex> g(g_lock);
    for (auto& kv : g_cache) nbtlist_add(out, kv.second.c_str(), kv.first.c_str());
}

void nbt_clear_cache() {
    std::lock_guard<std::mutex> g(g_lock);
    g_cache.clear();
}

// A bare NetBIOS name found in the cache becomes its IP; anything else is kept as is.
std::string nbt_resolve(const std::string& host) {
    std::lock_guard<std::mutex> g(g_lock);
    for (auto& kv : g_cache)
        if (strcasecmp(kv.second.c_str(), host.c_str()) == 0) return kv.first;
    return host;
}

}  // namespace cyl
