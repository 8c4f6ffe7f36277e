/*
 * Loads, resizes and saves WPF bitmaps. LoadBitmapSourceAsync is the main entry. It rejects
 * missing or oversized files, and turns HEIC/HEIF files into in-memory JPEGs with ImageMagick when
 * NeedConvertImageFormat allows it. Otherwise it reads the orientation tag from the file's
 * metadata and hands the path and rotation to LoadBitmapSource(path, rotation). Each image it
 * returns is decoded at once and frozen, so it can be passed between threads. ResizeImage and
 * SaveImageToFile work on BitmapSource objects apart from the loading path.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ImageMagick;

namespace Tallenia.Utils
{
    public class ImageUtil
    {
        /// <summary>
        /// Metadata query name passed to ContainsQuery and GetQuery when choosing a rotation.
        /// </summary>
        private static string ORIENTATION_QUERY = "System.Photo.Orientation";
        /// <summary>
        /// Scales uniformly by the larger of the two ratios, so the result covers the requested box
        /// and may overflow it on one side. Example: a 400x200 source with width 100 and height 100
        /// gives hRatio 0.25 and vRatio 0.5, so the output is 200x100. A null source returns null.
        /// </summary>
        public static BitmapSource ResizeImage(BitmapSource source, int width, int height)
        {
            if (source == null)
            {
                return null;
            }
            double hRatio = (double)width / source.Width;
            double vRatio = (double)height / source.Height;
            double newWidth = source.Width;
            double newHeight = source.Height;
            if (hRatio >= vRatio)
            {
                newWidth *= hRatio;
                newHeight *= hRatio;
            }
            else
            {
                newWidth *= vRatio;
                newHeight *= vRatio;
            }
            // Sizes are truncated to whole pixels, and the same truncated values size the render
            // target, so the drawing fills it exactly.
            Rect rect = new Rect(0, 0, (int)newWidth, (int)newHeight);
            DrawingGroup group = new DrawingGroup();
            RenderOptions.SetBitmapScalingMode(group, BitmapScalingMode.LowQuality);
            group.Children.Add(new ImageDrawing(source, rect));
            DrawingVisual drawingVisual = new DrawingVisual();
            using (DrawingContext drawingContext = drawingVisual.RenderOpen())
                drawingContext.DrawDrawing(group);

            RenderTargetBitmap resizedImage = new RenderTargetBitmap(
                (int)newWidth, (int)newHeight,  // Resized dimensions
                96, 96,                  // Default DPI values
                PixelFormats.Default);       // Default pixel format
            resizedImage.Render(drawingVisual);

            return BitmapFrame.Create(resizedImage);
        }

        /// <summary>
        /// Used for saving Thumbnail to file.
        /// </summary>
        /// <param name="image"></param>
        /// <param name="filePath"></param>
        public static void SaveImageToFile(BitmapSource image, String filePath, bool isPNG)
        {
            // A null image writes nothing and leaves any existing file untouched.
            if (image == null)
            {
                return;
            }
            // The file is created or truncated before encoding. isPNG picks the lossless PNG
            // encoder; otherwise JPEG at quality 60 is used. Only IOException is caught and
            // logged, so other exceptions such as UnauthorizedAccessException reach the caller,
            // and the finally block closes the stream either way.
            FileStream fileStream = null;
            try
            {
                fileStream = new FileStream(filePath, FileMode.Create);
                if (isPNG)
                {
                    BitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(image));
                    encoder.Save(fileStream);
                    fileStream.Flush();
                }
                else
                {
                    BitmapEncoder encoder = new JpegBitmapEncoder() { QualityLevel = 60 };
                    encoder.Frames.Add(BitmapFrame.Create(image));
                    encoder.Save(fileStream);
                    fileStream.Flush();
                }
            }
            catch (IOException e)
            {
                CommonUtil.LogDebug(e);
            }
            finally
            {
                if (fileStream != null)
                {
                    try
                    {
                        fileStream.Close();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Returns true only when the HeicDecoder setting is on and the path, ignoring case, ends
        /// in heic or heif, including the .thumbcache.jpg names built from such files. With the
        /// setting off, every path goes to WPF's own decoders.
        /// </summary>
        public static bool NeedConvertImageFormat(string path)
        {
            if (Properties.Settings.Default.HeicDecoder)
            {
                string lower = path.ToLower();
                if (lower.EndsWith("heic") ||
                    lower.EndsWith("heic.thumbcache.jpg") ||
                    lower.EndsWith("heif") ||
                    lower.EndsWith("heif.thumbcache.jpg"))
                {
                    return true;
                }
            }
            return false;
        }

        public static BitmapSource LoadBitmapSource(string path)
        {
            // Synchronous wrapper that waits on LoadBitmapSourceAsync and returns null in the same
            // cases.
            return LoadBitmapSourceAsync(path).Result;
        }

        public static async Task<BitmapSource> LoadBitmapSourceAsync(string path)
        {
            try
            {
                if (path == null)
                {
                    return null;
                }
                // A null path, a path that doesn't exist and a file over the size limit all return
                // null before any decoding.
                FileInfo fileInfo = new FileInfo(path);
                if (!fileInfo.Exists)
                {
                    return null;
                }
                if (fileInfo.Length > 268435456) //256MB
                {
                    return null;
                }
                // If the conversion fails, control falls through to the ordinary WPF load below,
                // which itself returns null when WPF can't decode the file.
                if (NeedConvertImageFormat(path))
                {
                    using (MemoryStream memStream = new MemoryStream())
                    {
                        bool convertSucc = false;
                        await Task.Run(() =>
                        {
                            try
                            {
                                var imageInfo = new MagickImageInfo(path);
                                using (MagickImage image = new MagickImage(path, imageInfo.Format))
                                {
                                    image.Format = MagickFormat.Jpeg;
                                    image.Quality = 60;
                                    image.Write(memStream);
                                    convertSucc = true;
                                }
                            }
                            catch (Exception e)
                            {
                                CommonUtil.LogDebug(@"Convert heic failed: " + e.Message);
                            }
                        // LoadBitmapSource waits on this from the UI thread, so the rest must not need that thread.
                        }).ConfigureAwait(false);
                        if (convertSucc)
                        {
                            // Rewinds first, because Write left the position at the end. OnLoad
                            // decodes during EndInit, so the bitmap no longer needs memStream when
                            // the using block disposes it.
                            memStream.Position = 0L;
                            BitmapImage bitmapImage = new BitmapImage();
                            bitmapImage.BeginInit();
                            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                            bitmapImage.StreamSource = memStream;
                            bitmapImage.EndInit();
                            bitmapImage.Freeze();
                            return bitmapImage;
                        }
                    }
                }

                Rotation rotate = Rotation.Rotate0;
                // DelayCreation with no caching reads only the header and metadata here. The
                // pixels are decoded later from the path, after this stream is closed.
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    var decoder = BitmapFrame.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                    var meta = decoder.Metadata as BitmapMetadata;
                    if (meta != null && meta.ContainsQuery(ORIENTATION_QUERY))
                    {

                        object o = meta.GetQuery(ORIENTATION_QUERY);
                        if (o != null)
                        {
                            // Values 6, 3 and 8 select 90, 180 and 270 degree rotation; every
                            // other value keeps Rotate0.
                            switch ((ushort)o)
                            {
                                case 6:
                                    rotate = Rotation.Rotate90;
                                    break;
                                case 3:
                                    rotate = Rotation.Rotate180;
                                    break;
                                case 8:
                                    rotate = Rotation.Rotate270;
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }
                return LoadBitmapSource(path, rotate);
            }
            catch (Exception e)
            {
                CommonUtil.LogDebug(e);
                return null;
            }
        }

        /// <summary>
        /// Decodes the file through a file URI and applies the rotation during decoding. OnLoad
        /// reads the whole file in EndInit, so the file isn't held open afterwards. A relative path
        /// makes the Uri constructor throw, which is logged and turned into null.
        /// </summary>
        public static BitmapSource LoadBitmapSource(string path, Rotation rotation)
        {
            try
            {
                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.UriSource = new Uri(path);
                bitmapImage.Rotation = rotation;
                bitmapImage.EndInit();
                // Frozen because after a failed HEIC conversion this runs on a pool thread, and
                // LoadBitmapSource hands the image to the UI thread.
                bitmapImage.Freeze();
                return bitmapImage;
            }
            catch (Exception e)
            {
                CommonUtil.LogDebug(@"Failled to LoadBitmapSource for {0} : {1}", path, e.Message);
                return null;
            }
        }
    }
}
