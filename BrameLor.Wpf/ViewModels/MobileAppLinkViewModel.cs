/*
 * Holds a link and shows it as a QR code that can be copied or opened. Configure sets the URL and
 * rebuilds the QR image through the injected service. Toggle shows or hides the popup. Both
 * commands are enabled only while the URL is non-blank, and each closes the popup after acting.
 */
using System.Windows.Input;
using System.Windows.Media.Imaging;
using BrameLor.Wpf.Helpers;
using BrameLor.Wpf.Services;

namespace BrameLor.Wpf.ViewModels;

public sealed class MobileAppLinkViewModel : ViewModelBase
{
    private readonly IMobileAppQrCodeService _qrCodeService;
    private bool _isOpen;
    private BitmapSource? _qrImage;

    public MobileAppLinkViewModel(IMobileAppQrCodeService qrCodeService)
    {
        _qrCodeService = qrCodeService;

        CopyLinkCommand = new RelayCommand(_ => CopyLink(), _ => !string.IsNullOrWhiteSpace(Url));
        OpenLinkCommand = new RelayCommand(_ => OpenLink(), _ => !string.IsNullOrWhiteSpace(Url));
    }

    public string? Url { get; private set; }

    public bool IsOpen
    {
        get => _isOpen;
        set => SetProperty(ref _isOpen, value);
    }

    public BitmapSource? QrImage
    {
        get => _qrImage;
        private set => SetProperty(ref _qrImage, value);
    }

    public ICommand CopyLinkCommand { get; }

    public ICommand OpenLinkCommand { get; }

    public void Configure(string? url)
    {
        Url = url;
        QrImage = string.IsNullOrWhiteSpace(url) ? null : _qrCodeService.GenerateQrCode(url, 8);
        // Url is set without a change notification, so Configure raises it here after the image is
        // rebuilt. A null or blank URL clears the image without calling the service.
        OnPropertyChanged(nameof(Url));
    }

    public void Toggle()
    {
        // With no URL there is nothing to show, so the popup never opens.
        if (string.IsNullOrWhiteSpace(Url))
            return;

        IsOpen = !IsOpen;
    }

    private void CopyLink()
    {
        if (string.IsNullOrWhiteSpace(Url))
            return;

        System.Windows.Clipboard.SetText(Url);
        IsOpen = false;
    }

    private void OpenLink()
    {
        if (string.IsNullOrWhiteSpace(Url))
            return;

        SafeProcessLaunch.Start(Url, null);
        IsOpen = false;
    }
}
