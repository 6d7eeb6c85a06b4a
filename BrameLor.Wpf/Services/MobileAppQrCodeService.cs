/*
 * Encodes a URL as a QR code using QRCoder with error-correction level Q, renders it to PNG bytes,
 * and loads those bytes into a frozen WPF bitmap. A blank or whitespace URL gives null.
 */
using System.IO;
using System.Windows.Media.Imaging;

using QRCoder;

namespace BrameLor.Wpf.Services;

public sealed class MobileAppQrCodeService : IMobileAppQrCodeService
{
    public BitmapSource? GenerateQrCode(string url, int pixelsPerModule = 8)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        using var qrGenerator = new QRCodeGenerator();
        using var qrCodeData = qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q);
        var pngQrCode = new PngByteQRCode(qrCodeData);
        var pngBytes = pngQrCode.GetGraphic(pixelsPerModule);

        using var stream = new MemoryStream(pngBytes);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes the whole stream during EndInit, so the using-disposed MemoryStream is
        // not needed afterwards.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        // Freezing makes the bitmap read-only and usable from threads other than the one that
        // created it.
        bitmap.Freeze();

        return bitmap;
    }
}
