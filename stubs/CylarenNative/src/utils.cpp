// Stand-in for the CylarenNative library (not in the repo), written for this project:
// NativeUtils (QR codes with libqrencode and libpng, video frames with the ffmpeg program, SMB
// discovery settings, shutdown) and Conn::ConvertToSSHKey (the puttygen program).
#include "native.h"

#include <png.h>
#include <qrencode.h>

#include <cerrno>
#include <csignal>
#include <cstdio>
#include <cstdlib>
#include <cstring>
#include <fcntl.h>
#include <spawn.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>
#include <vector>

extern char** environ;

namespace cyl {
namespace {

// Runs a program with no input and no output, waiting at most timeout_s seconds; returns its
// exit status, or -1.
int run(const std::vector<std::string>& args, int timeout_s) {
    std::vector<char*> argv;
    for (auto& a : args) argv.push_back(const_cast<char*>(a.c_str()));
    argv.push_back(nullptr);
    posix_spawn_file_actions_t fa;
    posix_spawn_file_actions_init(&fa);
    posix_spawn_file_actions_addopen(&fa, 0, "/dev/null", O_RDONLY, 0);
    posix_spawn_file_actions_addopen(&fa, 1, "/dev/null", O_WRONLY, 0);
    posix_spawn_file_actions_addopen(&fa, 2, "/dev/null", O_WRONLY, 0);
    pid_t pid;
    int rc = posix_spawnp(&pid, argv[0], &fa, nullptr, argv.data(), environ);
    posix_spawn_file_actions_destroy(&fa);
    if (rc != 0) return -1;
    int status = 0;
    for (int waited = 0;; waited += 50) {
        pid_t w = waitpid(pid, &status, WNOHANG);
        if (w == pid) break;
        if (w < 0 && errno != EINTR) return -1;
        if (waited >= timeout_s * 1000) {
            kill(pid, SIGKILL);
            waitpid(pid, &status, 0);
            return -1;
        }
        usleep(50 * 1000);
    }
    return WIFEXITED(status) ? WEXITSTATUS(status) : -1;
}

bool nonempty_file(const char* path) {
    struct stat st;
    return stat(path, &st) == 0 && st.st_size > 0;
}

// Writes the symbol as an 8-bit grey PNG, 8 pixels a module, with the 4-module quiet zone.
bool write_qr_png(const char* path, const QRcode* q) {
    const int scale = 8, margin = 4;
    const int size = (q->width + 2 * margin) * scale;
    FILE* f = fopen(path, "wb");
    if (!f) return false;
    png_structp png = png_create_write_struct(PNG_LIBPNG_VER_STRING, nullptr, nullptr, nullptr);
    png_infop info = png ? png_create_info_struct(png) : nullptr;
    png_bytep row = (png_bytep)malloc(size);
    if (!png || !info || !row || setjmp(png_jmpbuf(png))) {
        png_destroy_write_struct(&png, &info);
        free(row);
        fclose(f);
        return false;
    }
    png_init_io(png, f);
    png_set_IHDR(png, info, size, size, 8, PNG_COLOR_TYPE_GRAY, PNG_INTERLACE_NONE,
                 PNG_COMPRESSION_TYPE_DEFAULT, PNG_FILTER_TYPE_DEFAULT);
    png_write_info(png, info);
    for (int y = 0; y < size; y++) {
        int my = y / scale - margin;
        for (int x = 0; x < size; x++) {
            int mx = x / scale - margin;
            bool dark = my >= 0 && my < q->width && mx >= 0 && mx < q->width && (q->data[my * q->width + mx] & 1);
            row[x] = dark ? 0 : 255;
        }
        png_write_row(png, row);
    }
    png_write_end(png, nullptr);
    png_destroy_write_struct(&png, &info);
    free(row);
    return fclose(f) == 0;
}

}  // namespace
}  // namespace cyl

using namespace cyl;

extern "C" {

void cyl_qrcode(const char* filepath, const char* text) {
    if (!filepath || !text) return;
    QRcode* q = QRcode_encodeString8bit(text, 0, QR_ECLEVEL_M);
    if (!q) return;
    if (!write_qr_png(filepath, q)) unlink(filepath);
    QRcode_free(q);
}

// One frame of a local file or a URL into an image (format by the file's extension); a frame a
// few seconds in, or the first frame of a short video. 0 on success.
int cyl_videoscreenshot(const char* url, const char* output) {
    if (!url || !output) return -1;
    unlink(output);
    for (const char* ss : {"3", "0"}) {
        run({"ffmpeg", "-nostdin", "-y", "-loglevel", "error", "-ss", ss, "-i", url,
             "-frames:v", "1", "-an", "-f", "image2", output}, 60);
        if (nonempty_file(output)) return 0;
        unlink(output);
    }
    return -1;
}

void cyl_smbparams(int allowscan, const char* localip) { nbt_set_params(allowscan != 0, localip); }

// Native state is torn down; the caller goes on with its own shutdown.
void cyl_exitapplication() {
    smb_clear_pool();
    nfs_clear_pool();
}

void* cyl_nativeutils_cctor(void* self, const void*) { return self; }

// PuTTY .ppk -> OpenSSH private key with puttygen; the passphrase comes from passFile and the
// key keeps it.
bool cyl_converttosshkey(const char* ppk, const char* out, const char* passFile) {
    if (!ppk || !out) return false;
    for (const char* fmt : {"private-openssh", "private-openssh-new"}) {
        unlink(out);
        std::vector<std::string> args = {"puttygen", ppk, "-O", fmt, "-o", out};
        if (passFile && *passFile) {
            args.push_back("--old-passphrase");
            args.push_back(passFile);
        }
        if (run(args, 60) == 0 && nonempty_file(out)) return true;
    }
    unlink(out);
    return false;
}

}  // extern "C"
