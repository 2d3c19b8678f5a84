// Stand-in for the phone's imaging (BitmapImage, WriteableBitmap, PictureDecoder and the
// SaveJpeg extension): real decoding, scaling and JPEG encoding through SkiaSharp.
using System;
using System.IO;
using SkiaSharp;

namespace System.Windows.Media.Imaging
{
    public class BitmapSource : ImageSource
    {
        internal SKBitmap Pixels;

        public int PixelWidth { get { return Pixels == null ? 0 : Pixels.Width; } }
        public int PixelHeight { get { return Pixels == null ? 0 : Pixels.Height; } }

        public void SetSource(Stream streamSource)
        {
            var data = new MemoryStream();
            streamSource.CopyTo(data);
            data.Position = 0;
            Pixels = SKBitmap.Decode(data);
            if (Pixels == null) throw new InvalidOperationException("The stream holds no image that can be decoded.");
        }
    }

    public sealed class BitmapImage : BitmapSource
    {
        public BitmapImage() { }
        /// <summary>
        /// Setting UriSource loads nothing in this stub, so PixelWidth and PixelHeight stay 0. The
        /// phone's BitmapImage reads the image from the Uri.
        /// </summary>
        public BitmapImage(Uri uriSource) { UriSource = uriSource; }
        public Uri UriSource { get; set; }
    }

    public sealed class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(BitmapSource source) { Pixels = source.Pixels.Copy(); }
        internal WriteableBitmap(SKBitmap pixels) { Pixels = pixels; }
    }

    public static class Extensions
    {
        /// <summary>Scales the bitmap to the target size and writes it as a JPEG of the given quality.</summary>
        public static void SaveJpeg(this WriteableBitmap bitmap, Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
        {
            using (var scaled = bitmap.Pixels.Resize(new SKImageInfo(targetWidth, targetHeight), new SKSamplingOptions(SKFilterMode.Linear)))
            using (var data = scaled.Encode(SKEncodedImageFormat.Jpeg, quality))
                data.SaveTo(targetStream);
        }
    }
}

namespace Microsoft.Phone
{
    public static class PictureDecoder
    {
        public static System.Windows.Media.Imaging.WriteableBitmap DecodeJpeg(Stream source)
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.SetSource(source);
            return new System.Windows.Media.Imaging.WriteableBitmap(image);
        }
    }
}
