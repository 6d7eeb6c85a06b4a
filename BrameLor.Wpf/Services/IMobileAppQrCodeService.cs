using System.Windows.Media.Imaging;

namespace BrameLor.Wpf.Services;

/// <summary>
/// pixelsPerModule sets the size of the bitmap; larger values give a bigger image.
/// </summary>
public interface IMobileAppQrCodeService
{
    /// <param name="url">Абсолютная ссылка для встраивания в QR.</param>
    BitmapSource GenerateQrCode(string url, int pixelsPerModule = 8);
}
