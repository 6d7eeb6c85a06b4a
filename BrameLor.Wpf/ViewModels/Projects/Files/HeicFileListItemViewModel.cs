/*
 * Holds one HEIC file entry for a list: the file's paths, name and size fixed at construction,
 * plus a selection flag and a status text that raise change notifications when set.
 */
namespace BrameLor.Wpf.ViewModels.Projects.Files
{
    public class HeicFileListItemViewModel : ViewModelBase
    {
        private string? _statusMessage;

        public HeicFileListItemViewModel(string physicalPath, string virtualPath, string fileName, long fileSizeBytes)
        {
            PhysicalPath = physicalPath;
            VirtualPath = virtualPath;
            FileName = fileName;
            FileSizeBytes = fileSizeBytes;
        }

        public string PhysicalPath { get; }
        public string VirtualPath { get; }
        public string FileName { get; }
        public long FileSizeBytes { get; }
        /// <summary>
        /// The size text comes from ConvertHeicToJpgViewModel.FormatFileSize and is not re-raised,
        /// since the byte count never changes.
        /// </summary>
        public string FileSizeDisplay => ConvertHeicToJpgViewModel.FormatFileSize(FileSizeBytes);

        /// <summary>
        /// Starts true, so every newly created entry begins selected.
        /// </summary>
        private bool _isSelected = true;
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
        public string? StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }
    }
}
