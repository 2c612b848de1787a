// Stand-in for Velox's TIFF utilities: the Velox metadata tag in TIFF images, read and written with BitMiracle.LibTiff.NET. Not Velox itself.
using System.IO;
using BitMiracle.LibTiff.Classic;

namespace Maps.Plugin.Velox.Manager
{
    public static class TiffUtilities
    {
        /// <summary>The private tag that holds Velox's metadata as text.</summary>
        public const TiffTag VeloxMetadataTag = (TiffTag)65100;

        private static readonly Tiff.TiffExtendProc parentExtender;

        static TiffUtilities()
        {
            parentExtender = Tiff.SetTagExtender(AddVeloxTag);
        }

        /// <summary>Writes a small grey image that carries the metadata in the Velox tag.</summary>
        public static void WriteImage(string path, string metadata)
        {
            const int size = 8;
            using (var tiff = Tiff.Open(path, "w"))
            {
                tiff.SetField(TiffTag.IMAGEWIDTH, size);
                tiff.SetField(TiffTag.IMAGELENGTH, size);
                tiff.SetField(TiffTag.BITSPERSAMPLE, 8);
                tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                tiff.SetField(TiffTag.ROWSPERSTRIP, size);
                tiff.SetField(VeloxMetadataTag, metadata);
                for (var row = 0; row < size; row++)
                {
                    tiff.WriteScanline(new byte[size], row);
                }
            }
        }

        public static bool AreTiffTagsAvailable(string path) => ReadVeloxMetadata(path) != null;

        /// <summary>Writes the source's Velox tag into the target TIFF; false when either has none to give or take.</summary>
        public static bool CopyVeloxTiffTags(string sourcePath, string targetPath)
        {
            var metadata = ReadVeloxMetadata(sourcePath);
            if (metadata == null || !File.Exists(targetPath))
            {
                return false;
            }
            using (var tiff = Tiff.Open(targetPath, "a"))
            {
                if (tiff == null)
                {
                    return false;
                }
                tiff.SetDirectory(0);
                tiff.SetField(VeloxMetadataTag, metadata);
                return tiff.RewriteDirectory();
            }
        }

        /// <returns>The Velox metadata, or null when the file is no TIFF or has no Velox tag.</returns>
        public static string ReadVeloxMetadata(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            using (var tiff = Tiff.Open(path, "r"))
            {
                return tiff?.GetField(VeloxMetadataTag)?[0].ToString();
            }
        }

        private static void AddVeloxTag(Tiff tiff)
        {
            tiff.MergeFieldInfo(new[] { new TiffFieldInfo(VeloxMetadataTag, -1, -1, TiffType.ASCII, FieldBit.Custom, true, false, "VeloxMetadata") }, 1);
            parentExtender?.Invoke(tiff);
        }
    }
}
