/*
 * Turns a System.Drawing Image from a binding into a WPF BitmapImage by encoding it as PNG into a
 * memory stream and loading that stream. Converting back is not supported.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace Veltelix.TicketMaker.Converters
{
  public class DrawingImageToBitmapImageConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      if (value == null)
      {
        return null;
      }

      // Any non-null value that is not a System.Drawing.Image throws here instead of returning a
      // fallback, so a binding to the wrong type fails loudly.
      var image =
        value as Image ??
        throw new Exception($"Invalid type '{value.GetType().Name}' for converter {nameof(DrawingImageToBitmapImageConverter)}");

      return CreateBitmapImage(ImageToStream(image));
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      throw new NotSupportedException();
    }

    private static Stream ImageToStream(Image image)
    {
      var stream = new MemoryStream();
      image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
      // Rewinds so that the BitmapImage reads the PNG from its start and not from the end of the
      // written data.
      stream.Seek(0, SeekOrigin.Begin);
      return stream;
    }

    private static BitmapImage CreateBitmapImage(Stream stream)
    {
      var image = new BitmapImage();
      image.BeginInit();
      image.StreamSource = stream;
      image.EndInit();
      return image;
    }
  }
}
