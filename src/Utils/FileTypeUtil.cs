/*
 * Classifies file names by extension. Three fixed lists decide whether a name is an image, movie
 * or audio file, a switch maps common extensions to a MIME type, and the registry supplies the
 * type name Explorer shows. Matching ignores case, and a null name is treated as having no
 * extension.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace Tallenia.Utils
{
    public static class FileTypeUtil
    {
        /// <summary>
        /// Entries are lower case and keep the leading dot, because Path.GetExtension returns
        /// ".JPG" for "a.JPG" and HasExtension lower-cases it before the lookup.
        /// </summary>
        private static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff", ".webp", ".heic", ".heif", ".ico" };
        private static readonly string[] MovieExtensions = { ".mp4", ".m4v", ".mov", ".avi", ".mkv", ".wmv", ".flv", ".webm", ".mpg", ".mpeg", ".3gp", ".ts" };
        private static readonly string[] AudioExtensions = { ".mp3", ".m4a", ".aac", ".wav", ".flac", ".ogg", ".wma", ".opus", ".aiff" };

        public static bool IsImage(string fileName)
        {
            return HasExtension(fileName, ImageExtensions);
        }

        public static bool IsMovie(string fileName)
        {
            return HasExtension(fileName, MovieExtensions);
        }

        public static bool IsAudio(string fileName)
        {
            return HasExtension(fileName, AudioExtensions);
        }

        public static string GetMimeType(string fileName)
        {
            // Lower-casing maps "A.MP4" to video/mp4. Any extension not listed, and a name with no
            // extension, gets application/octet-stream.
            switch (Path.GetExtension(fileName ?? "").ToLowerInvariant())
            {
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".png": return "image/png";
                case ".gif": return "image/gif";
                case ".bmp": return "image/bmp";
                case ".webp": return "image/webp";
                case ".heic": return "image/heic";
                case ".mp4": case ".m4v": return "video/mp4";
                case ".mov": return "video/quicktime";
                case ".mkv": return "video/x-matroska";
                case ".webm": return "video/webm";
                case ".avi": return "video/x-msvideo";
                case ".mp3": return "audio/mpeg";
                case ".m4a": case ".aac": return "audio/aac";
                case ".wav": return "audio/wav";
                case ".flac": return "audio/flac";
                case ".ogg": return "audio/ogg";
                case ".txt": return "text/plain";
                case ".pdf": return "application/pdf";
                default: return "application/octet-stream";
            }
        }

        /// <summary>
        /// The file type name Explorer shows, from the registry; the extension when none is registered.
        /// </summary>
        public static string GetShellFileType(string fileName)
        {
            string ext = Path.GetExtension(fileName ?? "");
            try
            {
                // The extension's key holds a ProgID in its default value, and the ProgID's key
                // holds the readable name. Either key may be missing, so each step can fall back
                // to null.
                string progId = Registry.ClassesRoot.OpenSubKey(ext)?.GetValue("") as string;
                string typeName = progId == null ? null : Registry.ClassesRoot.OpenSubKey(progId)?.GetValue("") as string;
                if (!string.IsNullOrEmpty(typeName))
                {
                    return typeName;
                }
            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
            }
            // For example, "notes.xyz" with no registered type name gives "XYZ".
            return ext.TrimStart('.').ToUpperInvariant();
        }

        private static bool HasExtension(string fileName, string[] extensions)
        {
            string ext = Path.GetExtension(fileName ?? "").ToLowerInvariant();
            return Array.IndexOf(extensions, ext) >= 0;
        }
    }
}
