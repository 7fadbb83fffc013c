/*
 * One file in the upload queue. Create reads the name and size from disk, guesses the MIME type
 * from the extension, and takes the project's id, or none when project is null. UploadStatus and
 * PercentageUploaded raise PropertyChanged on every set, so bound views refresh.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.StaticFiles;

namespace Obtalia.Map2Plan.FileUploader.Models;

public class QueueFile : INotifyPropertyChanged
{
    private UploadStatus _uploadStatus;
    private int _percentageUploaded;

    public string Name { get; set; }
    public string LocalFilePath { get; set; }
    public long ContentLength { get; set; }
    public Guid? ProjectId { get; set; }
    public string MimeType { get; set; }

    public UploadStatus UploadStatus
    {
        get => _uploadStatus;
        set
        {
            _uploadStatus = value;
            OnPropertyChanged();
        }
    }

    public int PercentageUploaded
    {
        get => _percentageUploaded;
        set
        {
            _percentageUploaded = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public static QueueFile Create(string path, Project project)
    {
        // FileInfo.Length throws FileNotFoundException if the path does not exist, so Create fails
        // for a missing file.
        var fileInfo = new FileInfo(path);
        // For example, photo.jpg maps to image/jpeg, while an unknown extension gets
        // application/octet-stream.
        if (!new FileExtensionContentTypeProvider().TryGetContentType(path, out var mimeType))
            mimeType = "application/octet-stream";

        return new QueueFile
        {
            Name = fileInfo.Name,
            LocalFilePath = path,
            ContentLength = fileInfo.Length,
            ProjectId = project?.Id,
            MimeType = mimeType
        };
    }

    private void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
