// A small stand-in for the OpenCvSharp4.WpfExtensions package, which NuGet does not serve here.
// It holds only Mat.ToBitmapSource(), the one member the app uses, for 8-bit grey, BGR and BGRA frames.
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OpenCvSharp.WpfExtensions;

public static class BitmapSourceConverter
{
    /// <summary>
    /// Copies the pixels into a new BitmapSource at 96 dpi.
    /// </summary>
    public static BitmapSource ToBitmapSource(this Mat src)
    {
        var type = src.Type();
        var format = type == MatType.CV_8UC1 ? PixelFormats.Gray8
            : type == MatType.CV_8UC3 ? PixelFormats.Bgr24
            : type == MatType.CV_8UC4 ? PixelFormats.Bgra32
            : throw new ArgumentException($"Mat type {type} is not supported.", nameof(src));

        // A sub-matrix has gaps between rows; a clone is one continuous block.
        using var copy = src.IsContinuous() ? null : src.Clone();
        var mat = copy ?? src;
        var stride = (int)mat.Step();
        return BitmapSource.Create(mat.Width, mat.Height, 96, 96, format, null, mat.Data, stride * mat.Height, stride);
    }
}
