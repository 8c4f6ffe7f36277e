// Stand-in for the CylarenNative library (not in the repo), written for this project: one
// pool of idle sessions per protocol, keyed by server and credentials.
#pragma once

#include <map>
#include <mutex>
#include <string>

namespace cyl {

// S has members `std::string key` and `unsigned gen`, and is deleted with `delete`.
template <class S>
class Pool {
public:
    S* Take(const std::string& key) {
        std::lock_guard<std::mutex> g(m_);
        auto it = idle_.find(key);
        if (it == idle_.end()) return nullptr;
        S* s = it->second;
        idle_.erase(it);
        return s;
    }
    unsigned Gen() {
        std::lock_guard<std::mutex> g(m_);
        return gen_;
    }
    // A session that failed, or that was out when the pool was cleared, is closed.
    void Give(S* s, bool ok) {
        if (!s) return;
        {
            std::lock_guard<std::mutex> g(m_);
            if (ok && s->gen == gen_) { idle_.emplace(s->key, s); return; }
        }
        delete s;
    }
    void Clear() {
        std::multimap<std::string, S*> old;
        {
            std::lock_guard<std::mutex> g(m_);
            old.swap(idle_);
            gen_++;
        }
        for (auto& kv : old) delete kv.second;
    }

private:
    std::mutex m_;
    std::multimap<std::string, S*> idle_;
    unsigned gen_ = 0;
};

}  // namespace cyl
