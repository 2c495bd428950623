/*
 * Turns user-chosen screenshot files into base64 JPEG strings for a feedback upload. Each file is
 * decoded, shrunk to fit a 4096-pixel box, and re-encoded at falling quality until it fits the
 * per-image byte cap. Files that cannot be read or fitted are dropped without failing the batch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AlnoRex.Licensing
{
    internal static class ArcFeedbackScreenshotEncoder
    {
        public const int MaxItems = 8;
        private const int MaxDimension = 4096;
        private const int MaxBytesPerImage = 3 * 1024 * 1024;

        /// <summary>
        /// Only existing paths count, duplicates are removed case-insensitively, and at most
        /// MaxItems remain after that filtering. error is set only when no image came out at all;
        /// partial success returns the good images with error null.
        /// </summary>
        public static IReadOnlyList<string> EncodeToBase64Jpeg(IReadOnlyList<string> filePaths, out string error)
        {
            error = null;
            if (filePaths == null || filePaths.Count == 0)
            {
                return Array.Empty<string>();
            }

            var results = new List<string>();
            foreach (var path in filePaths
                .Where(File.Exists)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(MaxItems))
            {
                try
                {
                    var encoded = EncodeSingle(path);
                    if (!string.IsNullOrWhiteSpace(encoded))
                    {
                        results.Add(encoded);
                    }
                }
                catch
                {
                    // Omit unreadable screenshots.
                }
            }

            if (filePaths.Count > 0 && results.Count == 0)
            {
                error = "Nepodařilo se zpracovat screenshoty.";
            }

            return results;
        }

        private static string EncodeSingle(string filePath)
        {
            BitmapFrame frame;
            using (var stream = File.OpenRead(filePath))
            {
                // OnLoad reads all pixels before the stream is disposed; only the first frame is
                // used.
                var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                frame = decoder.Frames.FirstOrDefault();
            }

            if (frame == null || frame.PixelWidth <= 0 || frame.PixelHeight <= 0)
            {
                return null;
            }

            BitmapSource source = frame;
            // The scale never enlarges. For example, 8192x2048 gives min(0.5, 2) = 0.5, producing
            // a 4096x1024 image.
            var scale = Math.Min(1d, Math.Min(
                (double)MaxDimension / frame.PixelWidth,
                (double)MaxDimension / frame.PixelHeight));
            if (scale < 1d)
            {
                source = new TransformedBitmap(frame, new ScaleTransform(scale, scale));
            }

            // The first attempt within 3 MiB (3,145,728 bytes) wins; the base64 text is about a
            // third larger than that.
            foreach (var quality in new[] { 82, 72, 62, 52 })
            {
                var bytes = EncodeJpeg(source, quality);
                if (bytes != null && bytes.Length <= MaxBytesPerImage)
                {
                    return Convert.ToBase64String(bytes);
                }
            }

            var fallback = EncodeJpeg(source, 45);
            if (fallback == null || fallback.Length == 0 || fallback.Length > MaxBytesPerImage)
            {
                return null;
            }

            return Convert.ToBase64String(fallback);
        }

        /// <summary>
        /// A fresh encoder is used per call because a WPF bitmap encoder can be saved only once.
        /// </summary>
        private static byte[] EncodeJpeg(BitmapSource source, int quality)
        {
            var encoder = new JpegBitmapEncoder { QualityLevel = quality };
            encoder.Frames.Add(BitmapFrame.Create(source));
            using (var output = new MemoryStream())
            {
                encoder.Save(output);
                return output.ToArray();
            }
        }
    }
}
