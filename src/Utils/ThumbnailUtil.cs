/*
 * Produces thumbnails for image, video and audio entries and caches them on disk under the entry's
 * cache path with a thumbcache.jpg suffix. FetchThumbnailWithoutGenerating only reads that cache.
 * FetchThumbnailWithGenerating queues a job that reuses an existing cache file; otherwise it asks
 * cloud services for their thumbnail or builds one from local or downloaded data, scales it, saves
 * it, and reloads the saved file before passing it to the callback on the UI dispatcher. One
 * cancellation source, shared by every job through the singleton, stops queued and running work
 * when CancelFetchThumbnail is called. A failed generation leaves a small placeholder file, so the
 * entry is not generated again.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ExifLibrary;
using Tallenia.DAO;
using Tallenia.DAO.Model;
using Tallenia.NativeLib;
using Tallenia.Servers;
using Tallenia.Wrappers;
using TagLib;
using File = System.IO.File;
using Path = System.IO.Path;

namespace Tallenia.Utils;

/// <summary>
/// 注意：
/// 这是异步生成缩略图的工具，如果有App退出前必须调用CancelFetchThumbnail方法
/// 否则会导致程序后台运行不释放资源
/// </summary>
public class ThumbnailUtil
{
    /// <summary>
    /// Checked by every queued job and generator. Once cancelled it cannot be reused, which is why
    /// CancelFetchThumbnail also drops the instance so the next Instance() call starts with a fresh
    /// source.
    /// </summary>
    private readonly CancellationTokenSource CancelTokenSourceWholeQueue = new();

    /// <summary>
    /// Receives one job for each FetchThumbnailWithGenerating call that passes
    /// ShouldGenerateThumbnail.
    /// </summary>
    private readonly SerialTaskQueue queue = new();
    private static ThumbnailUtil? _Instance;
    private const string THUMB_FILE_EXTENSION = "thumbcache.jpg";
    private const int THUMB_WIDTH = 200;
    private const int THUMB_HEIGHT = 200;

    public static ThumbnailUtil Instance()
    {
        // Created on first use and created again after CancelFetchThumbnail has set it to null.
        if (_Instance == null) _Instance = new ThumbnailUtil();
        return _Instance;
    }

    public static void CancelFetchThumbnail()
    {
        // Cancels the old instance's jobs and then forgets that instance; jobs still holding it
        // see the cancelled token at their next check and stop.
        if (_Instance != null) _Instance.CancelTokenSourceWholeQueue.Cancel();
        _Instance = null;
    }

    public static void RemoveThumbnailCache(Metadata meta)
    {
        // Links and directories never get thumbnails, so they have no cache file to delete.
        if (meta.IsLink || meta.IsDir) return;
        // Must build the same path as ThumbnailCacheFilePath: if CachePath returns "c/abc", both
        // give "c/abc.thumbcache.jpg".
        var cachefile = CacheUtil.CachePath(meta, true) + $".{THUMB_FILE_EXTENSION}";
        CommonUtil.DeleteFileQuietly(cachefile);
    }

    private string ThumbnailCacheFilePath(Metadata meta)
    {
        var cachefile = CacheUtil.CachePath(meta, true) + $".{THUMB_FILE_EXTENSION}";
        return cachefile;
    }

    public static Boolean ShouldGenerateThumbnail(Metadata meta)
    {
        // Refusals come first: the setting is off, the entry is on S3, or it is a link or folder.
        // After that, image, movie or audio file names are accepted and everything else is
        // refused.
        if (!Properties.Settings.Default.AutoGenThumbnail) return false;
        if (meta.ProtocolType.Equals(ProtocolType.S3)) return false;
        if (meta.IsLink || meta.IsDir) return false;
        if (FileTypeUtil.IsImage(meta.Name)) return true;
        if (FileTypeUtil.IsMovie(meta.Name)) return true;
        if (FileTypeUtil.IsAudio(meta.Name)) return true;

        return false;
    }

    public ImageSource? FetchThumbnailWithoutGenerating(Metadata meta)
    {
        // Entries that never get thumbnails show the default icon without any disk access.
        if (!ShouldGenerateThumbnail(meta)) return IconExtractor.GetDefaultThumbnail(meta);
        var imgsrc = FetchThumbnailFromDiskCache(meta);
        // A missing, empty or unloadable cache file falls back to the default thumbnail.
        return imgsrc ?? IconExtractor.GetDefaultThumbnail(meta);
    }

    public ImageSource? FetchThumbnailFromDiskCache(Metadata meta)
    {
        var cachefile = ThumbnailCacheFilePath(meta);

        // Zero-length files count as absent; load errors are logged and returned as null, never
        // thrown.
        if (File.Exists(cachefile) && CommonUtil.GetFileSize(cachefile) > 0)
            try
            {
                return ImageUtil.LoadBitmapSource(cachefile);
            }
            catch (Exception e)
            {
                CommonUtil.LogDebug(e);
                return null;
            }

        return null;
    }

    public void FetchThumbnailWithGenerating(Metadata meta, ShouldContinueDelegate ShouldContinueGen,
        Action<ImageSource> UpdateThumbnailCallback)
    {
        if (!ShouldGenerateThumbnail(meta))
        {
            if (UpdateThumbnailCallback != null)
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var img = IconExtractor.GetDefaultThumbnail(meta);
                    UpdateThumbnailCallback.Invoke(img);
                });

            return;
        }

        // Everything else is queued, so the callback fires later, or not at all if the queue is
        // cancelled or ShouldContinueGen declines.
        BackgroundGenerateThumbnail(meta, ShouldContinueGen, UpdateThumbnailCallback);
    }


    /// <summary>
    /// 获取音频缩略图
    ///
    /// </summary>
    /// <param name="meta"></param>
    /// <returns>图片</returns>
    private BitmapSource? GenerateAudioThumbnail(Metadata meta)
    {
        // Checked up front so a cancelled queue does no further network or file work.
        if (CancelTokenSourceWholeQueue.IsCancellationRequested) return null;
        BitmapImage? img = null;
        try
        {
            // Local files are read in place. The listed remote protocols are read through a
            // downloaded header copy, which is deleted after parsing; any other protocol gives
            // null.
            if (meta.ProtocolType is ProtocolType.Local)
            {
                img = ExtractEmbeddedMusicCover(meta.Path);
            }
            else if (meta.ProtocolType is ProtocolType.SMB or ProtocolType.SFTP or ProtocolType.FTP or ProtocolType.WebDAV
                     or ProtocolType.OwnCloud or ProtocolType.Nfs)
            {
                // Only the first 800 KB is available, so a cover stored past that point is not
                // found and the result stays null.
                var headerFilePath = RetrieveFileHeader(meta);
                if (File.Exists(headerFilePath))
                {
                    img = ExtractEmbeddedMusicCover(headerFilePath);
                    File.Delete(headerFilePath);
                }
            }
        }
        catch (Exception e)
        {
            CommonUtil.LogDebug(e);
        }

        return img;
    }

    /// <summary>
    /// Copies the start of the remote file into a cache file that keeps the original extension, so
    /// that TagLib and the JPEG check in ExtractEmbeddedImageThumbnail can tell the format from the
    /// name.
    /// </summary>
    private string RetrieveFileHeader(Metadata meta)
    {
        //retrieve the first 800 KB
        var length = 800 * 1024;
        var datalocalfilepath = CacheUtil.CachePath(meta, false) + ".data" + Path.GetExtension(meta.Name);
        var wrapper = WrapperHelper.GetWrapper(meta.ServerID);
        using (var localstream = File.OpenWrite(datalocalfilepath))
        {
            var sharedstreamreader = new SharedStreamReader(wrapper, meta);
            var offset = 0;
            while (true)
            {
                // Reads chunks until a read comes back empty or the total reaches 800 KB. With 300
                // KB chunks, for example, the offsets go 300, 600, 900 KB and then the loop stops,
                // so the copy can run slightly past the limit.
                var arr = sharedstreamreader.ReadSomeData(offset, length);
                if (arr == null || arr.Length == 0) break;
                localstream.Write(arr, 0, arr.Length);
                offset = offset + arr.Length;
                if (offset >= length) break;
            }
            sharedstreamreader.Close();
        }

        return datalocalfilepath;
    }

    /// <summary>
    /// Returns the first embedded picture that has data, decoded from memory, or null when the tags
    /// hold none.
    /// </summary>
    private BitmapImage? ExtractEmbeddedMusicCover(string filePath)
    {
        BitmapImage? res = null;

        //获取歌曲的文件信息
        var tagFile = TagLib.File.Create(filePath);

        //获取歌曲的媒体信息
        var tag = tagFile.Tag;
        {
            //判断图层是不是为空，不为空就把第一张0位置图片转成bytes
            foreach (var picture in tag.Pictures)
                if (picture.Data != null && picture.Data.Data != null)
                {
                    var img = picture.Data.Data;
                    var memStream = new MemoryStream(img);
                    memStream.Seek(0, SeekOrigin.Begin);
                    res = new BitmapImage();
                    res.BeginInit();
                    res.StreamSource = memStream;
                    res.EndInit();
                    break;
                }
        }

        return res;
    }

    /// <summary>
    /// Reads the small thumbnail stored in a JPEG's EXIF data and rotates it to match the photo's
    /// Orientation tag; other extensions and files without an embedded thumbnail give null.
    /// </summary>
    private BitmapImage? ExtractEmbeddedImageThumbnail(string filePath)
    {
        if (filePath == null) return null;
        var ext = PathUtil.GetExtension(filePath).ToLower();
        if (!ext.Equals("jpg") && !ext.Equals("jpeg")) return null;

        BitmapImage? bms = null;

        var file = ImageFile.FromFile(filePath);

        var orientprop = file.Properties.Get<ExifEnumProperty<Orientation>>(ExifTag.Orientation);
        var orient = Orientation.TopLeft;
        // A missing Orientation tag is treated as TopLeft, which means no rotation.
        if (orientprop != null) orient = orientprop.Value;

        var arr = file.Thumbnail;
        if (arr != null && arr.Length != 0)
        {
            var stream = new MemoryStream(arr);
            stream.Seek(0, SeekOrigin.Begin);
            bms = new BitmapImage();
            bms.BeginInit();
            bms.StreamSource = stream;
            // RotatedRight turns the image 90°, RotatedLeft 270° and BottomRight 180°; any other
            // value keeps it as stored. Rotation only takes effect when set between BeginInit and
            // EndInit.
            if (orient.Equals(Orientation.RotatedRight))
            {
                bms.Rotation = Rotation.Rotate90;
            }
            else if (orient.Equals(Orientation.RotatedLeft))
            {
                bms.Rotation = Rotation.Rotate270;
            }
            else if (orient.Equals(Orientation.BottomRight))
            {
                bms.Rotation = Rotation.Rotate180;
            }

            bms.EndInit();
        }

        return bms;
    }

    /// <summary>
    /// Local images load at full size. For the listed remote protocols it first tries the EXIF
    /// thumbnail in the downloaded header, and only if that yields nothing does it download the
    /// whole file. Other protocols give null.
    /// </summary>
    private async Task<BitmapSource?> GenerateImageThumbnail(Metadata meta)
    {
        if (CancelTokenSourceWholeQueue.IsCancellationRequested) return null;
        BitmapSource? img = null;
        try
        {
            if (meta.ProtocolType is ProtocolType.Local)
            {
                img = ImageUtil.LoadBitmapSource(meta.Path);
                return img;
            }
            else if (meta.ProtocolType is ProtocolType.SMB or ProtocolType.SFTP or ProtocolType.FTP or ProtocolType.WebDAV
                     or ProtocolType.OwnCloud or ProtocolType.Nfs)
            {
                var headerFilePath = RetrieveFileHeader(meta);
                if (File.Exists(headerFilePath))
                {
                    try
                    {
                        //先通过embedded的缩略图占位
                        img = ExtractEmbeddedImageThumbnail(headerFilePath);
                    }
                    catch (Exception)
                    {
                        img = null;
                    }

                    File.Delete(headerFilePath);
                }

                if (img == null)
                {
                    var wrapper = WrapperHelper.GetWrapper(meta.ServerID);
                    // The full image is downloaded onto the thumbnail cache path itself, so it
                    // sits there until the caller overwrites it with the scaled save.
                    var cachepath = ThumbnailCacheFilePath(meta);
                    var localfile = new Metadata();
                    localfile.Name = PathUtil.GetLastPathComponent(cachepath);
                    localfile.Path = cachepath;
                    var result = await wrapper.DownloadServerFileToLocalFileAsync(meta, localfile, null);
                    if (result.Success && File.Exists(localfile.Path))
                        img = ImageUtil.LoadBitmapSource(localfile.Path);
                }
            }
        }
        catch (Exception e)
        {
            CommonUtil.LogDebug(e);
        }

        return img;
    }


    /// <summary>
    /// Grabs a frame with the native screenshot helper. A remote video is first served through the
    /// shared thumbnail HTTP server on the loopback port, so the native code can read it as a URL.
    /// </summary>
    private async Task<BitmapSource?> GenerateVideoThumbnail(Metadata meta)
    {
        if (CancelTokenSourceWholeQueue.IsCancellationRequested) return null;
        BitmapSource? img = null;

        try
        {
            var thumbcache = ThumbnailCacheFilePath(meta);
            if (meta.ProtocolType is ProtocolType.Local)
            {
                GenerateVideoThumbnailFromMPV(meta.Path, thumbcache);
                if (File.Exists(thumbcache))
                    img = ImageUtil.LoadBitmapSource(thumbcache);
            }
            else if (meta.ProtocolType is ProtocolType.SMB or ProtocolType.SFTP or ProtocolType.FTP or ProtocolType.WebDAV
                     or ProtocolType.OwnCloud or ProtocolType.Nfs)
            {
                var streamServer = StreamHttpServer.GetStreamHttpServerForThumbnailInstance();
                // Stopped first so that any previous stream is dropped before SetStreamInfo points
                // the server at this entry.
                await streamServer.StopServer();
                var serverinfo = ServerInfoDAO.GetServerInfoFromServerID(meta.ServerID);
                streamServer.SetStreamInfo(serverinfo, meta);
                streamServer.StartServer();
                var localuri = $"http://127.0.0.1:{GlobalConst.HTTP_SERVER_PORT_FOR_THUMBNAIL}/thumb";
                // The frame grab runs on a pool thread, and success is judged only by the output
                // file existing afterwards.
                var succ = await Task.Run(() =>
                {
                    GenerateVideoThumbnailFromMPV(localuri, thumbcache);
                    if (File.Exists(thumbcache)) return true;

                    return false;
                });
                // Stopped again after use so the server is not left serving this entry.
                await streamServer.StopServer();
                if (succ) img = ImageUtil.LoadBitmapSource(thumbcache);
            }
        }
        catch (Exception e)
        {
            CommonUtil.LogDebug(e);
        }

        return img;
    }


    private void GenerateVideoThumbnailFromMPV(string videoPath, string outputPath)
    {
        // 生成视频截图
        NativeUtils.GenerateVideoScreenshot(videoPath, outputPath);
    }


    /// <summary>
    /// Queues one job that runs on a pool thread. It returns early on cancellation or when
    /// ShouldContinueGen rejects the entry, and uses an existing cache file when there is one.
    /// Otherwise it generates the thumbnail, scales it, saves it and hands the reloaded result to
    /// the callback.
    /// </summary>
    private void BackgroundGenerateThumbnail(Metadata meta, ShouldContinueDelegate ShouldContinueGen,
        Action<ImageSource>? UpdateThumbnailCallback)
    {
        // The whole-queue token is passed to the queue along with the job.
        queue.Enqueue(async () =>
        {
            await Task.Run(async () =>
            {
                if (CancelTokenSourceWholeQueue.IsCancellationRequested)
                    return;

                // Checked when the job actually starts, so the caller can drop requests that went
                // stale while waiting in the queue.
                if (!ShouldContinueGen(meta)) return;

                var isPng = false;
                BitmapSource? img = null;
                // The pool thread is lowered only for this job and gets its priority back in finally.
                var poolThread = Thread.CurrentThread;
                var poolPriority = poolThread.Priority;
                poolThread.Priority = ThreadPriority.Lowest; //降低优先级，防止抢占主线程的IO

                try
                {
                    var thumbCachePath = ThumbnailCacheFilePath(meta);
                    // Any existing file wins, including a placeholder left by a failed run. If it
                    // cannot be loaded, the default thumbnail is shown instead, so a failed entry
                    // is not retried until its file is removed.
                    if (File.Exists(thumbCachePath))
                    {
                        ImageSource? cacheimg = null;
                        try
                        {
                            cacheimg = ImageUtil.LoadBitmapSource(thumbCachePath);
                        }
                        catch (Exception e)
                        {
                            CommonUtil.LogDebug(e);
                            cacheimg = IconExtractor.GetDefaultThumbnail(meta);
                        }
                        
                        if (cacheimg != null && UpdateThumbnailCallback != null)
                        {
                            // Frozen so the image can pass from the pool thread to the UI thread;
                            // an unfrozen WPF image stays bound to the thread that created it.
                            if (cacheimg.CanFreeze) cacheimg.Freeze();
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                UpdateThumbnailCallback(cacheimg);
                            });
                        }

                        return;
                    }

                    // Cloud services supply their own thumbnail, which is written straight to the
                    // cache path; file type is not checked for these protocols.
                    if (meta.ProtocolType is ProtocolType.Baidu or ProtocolType.OneDrive or ProtocolType.GoogleDrive
                        or ProtocolType.Dropbox or ProtocolType.Box or ProtocolType.Aliyun)
                    {
                        var wrapper = WrapperHelper.GetWrapper(meta.ServerID);
                        var result = await wrapper.GetThumbnailBitmapAsync(meta, thumbCachePath);
                        if (result.Success && File.Exists(thumbCachePath))
                            img = ImageUtil.LoadBitmapSource(thumbCachePath);
                    }
                    else if (FileTypeUtil.IsImage(meta.Name))
                    {
                        img = await GenerateImageThumbnail(meta);
                        var ext = Path.GetExtension(meta.Name);
                        // isPng tells SaveImageToFile to write PNG sources in PNG form.
                        if (ext != null && ext.ToUpper().Equals(".PNG"))
                        {
                            isPng = true;
                        }
                    }
                    else if (FileTypeUtil.IsMovie(meta.Name))
                    {
                        // A placeholder is written before the slow frame grab, so if the grab
                        // produces no image the placeholder remains and the video is not tried
                        // again.
                        CreateDummyFile(thumbCachePath);
                        img = await GenerateVideoThumbnail(meta);
                    }
                    else if (FileTypeUtil.IsAudio(meta.Name))
                    {
                        img = GenerateAudioThumbnail(meta);
                    }

                    if (img != null)
                    {
                        // Cancellation is checked again before and after the resize, so a
                        // cancelled queue skips the save and the callback.
                        if (CancelTokenSourceWholeQueue.IsCancellationRequested)
                            return;

                        // Resized only when either side exceeds 200 pixels; an image of 180×150,
                        // for example, is saved as it is.
                        if (img.PixelWidth > THUMB_WIDTH || img.PixelHeight > THUMB_HEIGHT)
                            img = ImageUtil.ResizeImage(img, THUMB_WIDTH, THUMB_HEIGHT);

                        if (CancelTokenSourceWholeQueue.IsCancellationRequested)
                            return;

                        ImageUtil.SaveImageToFile(img, thumbCachePath, isPng);

                        if (!CancelTokenSourceWholeQueue.IsCancellationRequested && UpdateThumbnailCallback != null)
                        {
                            // The callback gets the image reloaded from the saved file rather than
                            // the in-memory one, so it matches what later cache reads return.
                            var cachethumb = FetchThumbnailFromDiskCache(meta);

                            if (cachethumb != null && cachethumb.CanFreeze) cachethumb.Freeze();

                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                UpdateThumbnailCallback(cachethumb);
                            });
                        }
                    }
                    else
                    {
                        // With no image, a placeholder is written so later fetches show the
                        // default icon instead of generating again.
                        CreateDummyFile(thumbCachePath);
                    }
                }
                catch (Exception e)
                {
                    CommonUtil.LogDebug(e);
                    img = null;
                }
                finally
                {
                    poolThread.Priority = poolPriority;
                    // Also runs after an exception, because the catch block clears img.
                    if (img == null) GC.Collect();
                }
            });
        }, CancelTokenSourceWholeQueue.Token);
    }

    /// <summary>
    /// Writes a short UTF-8 text with a byte order mark; the file is not an image and only marks
    /// that generation was already attempted.
    /// </summary>
    private void CreateDummyFile(string filePath)
    {
        using var fs = File.Create(filePath);
        var buffer = new UTF8Encoding(true).GetBytes("No content!");
        fs.Write(buffer, 0, buffer.Length);
    }

    /// <summary>
    /// Asked once when a queued job starts; returning false skips that entry.
    /// </summary>
    public delegate bool ShouldContinueDelegate(Metadata meta);
}
