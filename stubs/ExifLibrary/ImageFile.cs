// Stand-in for the ExifLibNet package (not served here), written for this project: only the
// members ThumbnailUtil calls (the EXIF orientation and the embedded JPEG thumbnail), handing
// on to MetadataExtractor.
using System;
using System.Collections.Generic;
using System.Linq;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Jpeg;

namespace ExifLibrary
{
    public enum ExifTag
    {
        Orientation = 0x0112
    }

    /// <summary>EXIF orientation values; the mirrored ones (2, 4, 5, 7) have no name here.</summary>
    public enum Orientation : ushort
    {
        TopLeft = 1,
        BottomRight = 3,
        RotatedRight = 6,
        RotatedLeft = 8
    }

    public class ExifEnumProperty<T>
    {
        public ExifEnumProperty(ExifTag tag, T value)
        {
            Tag = tag;
            Value = value;
        }

        public ExifTag Tag { get; }

        public T Value { get; }
    }

    public class ExifPropertyCollection
    {
        private readonly Dictionary<ExifTag, object> properties = new Dictionary<ExifTag, object>();

        internal void Add(ExifTag tag, object property)
        {
            properties[tag] = property;
        }

        /// <summary>The property with this tag, or null when the file has none.</summary>
        public T Get<T>(ExifTag tag) where T : class
        {
            properties.TryGetValue(tag, out object property);
            return property as T;
        }
    }

    public class ImageFile
    {
        private const int ExifPreambleLength = 6; // "Exif\0\0" before the TIFF header

        private ImageFile()
        {
        }

        public ExifPropertyCollection Properties { get; } = new ExifPropertyCollection();

        /// <summary>The embedded JPEG thumbnail, or null when the file has none.</summary>
        public byte[] Thumbnail { get; private set; }

        public static ImageFile FromFile(string filename)
        {
            ImageFile file = new ImageFile();
            IEnumerable<JpegSegment> segments = JpegSegmentReader.ReadSegments(filename, new[] { JpegSegmentType.App1 });
            JpegSegment exif = segments.FirstOrDefault(s => ExifReader.StartsWithJpegExifPreamble(s.Bytes));
            if (exif == null)
            {
                return file;
            }

            IReadOnlyList<Directory> directories = new ExifReader().ReadJpegSegments(new[] { exif }).ToList();

            ExifIfd0Directory ifd0 = directories.OfType<ExifIfd0Directory>().FirstOrDefault();
            if (ifd0 != null && ifd0.TryGetUInt16(ExifDirectoryBase.TagOrientation, out ushort orientation))
            {
                file.Properties.Add(ExifTag.Orientation,
                    new ExifEnumProperty<Orientation>(ExifTag.Orientation, (Orientation)orientation));
            }

            ExifThumbnailDirectory thumbnail = directories.OfType<ExifThumbnailDirectory>().FirstOrDefault();
            if (thumbnail != null
                && thumbnail.TryGetInt32(ExifThumbnailDirectory.TagThumbnailOffset, out int offset)
                && thumbnail.TryGetInt32(ExifThumbnailDirectory.TagThumbnailLength, out int length))
            {
                // The offset counts from the TIFF header, which follows the "Exif\0\0" preamble.
                int start = ExifPreambleLength + offset;
                if (offset >= 0 && length > 0 && start + length <= exif.Bytes.Length)
                {
                    file.Thumbnail = new byte[length];
                    Array.Copy(exif.Bytes, start, file.Thumbnail, 0, length);
                }
            }

            return file;
        }
    }
}
