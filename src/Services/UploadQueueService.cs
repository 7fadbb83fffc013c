using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Obtalia.Map2Plan.FileUploader.Infrastructure;
using Obtalia.Map2Plan.FileUploader.Models;

namespace Obtalia.Map2Plan.FileUploader.Services;

/// <summary>
/// Keeps the upload queue in memory and mirrors it to a JSON file so it survives restarts.
/// </summary>
public class UploadQueueService
{
    private readonly string _uploadQueueFilePath = Path.Combine(
        $"{Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)}\\ObtaLiaUploader",
        "upload_queue.txt"
    );

    public readonly ObservableCollection<QueueFile> QueuedFiles = new();
    private readonly Map2PlanHttpClient _httpClient;
    private readonly StorageService _storageService;
    private readonly SemaphoreSlim _semaphoreSlim = new(1, 1);

    public UploadQueueService(StorageService storageService, Map2PlanHttpClient httpClient)
    {
        _storageService = storageService;
        _httpClient = httpClient;
    }

    public async Task AddToUploadQueue(QueueFile queueFile)
    {
        // A file counts as already queued when both its path and its project match. The same path
        // may be queued once per project.
        if (QueuedFiles.Any(qf => (qf.LocalFilePath == queueFile.LocalFilePath) && qf.ProjectId == queueFile.ProjectId))
            return;
        QueuedFiles.Add(queueFile);
        await PersistUploadQueue();
    }

    public async Task AddToUploadQueue(IEnumerable<QueueFile> queueFiles)
    {
        // Checks only against files already queued, not for duplicates inside the incoming batch.
        queueFiles.Where(queueFile =>
            !QueuedFiles.Any(qf => qf.LocalFilePath == queueFile.LocalFilePath && qf.ProjectId == queueFile.ProjectId)
        ).ToList().ForEach(x => QueuedFiles.Add(x));
        await PersistUploadQueue();
    }

    public async Task RestoreUploadQueue()
    {
        // On first run, this creates the folder and an empty JSON array so the read below always
        // finds a file.
        if (!File.Exists(_uploadQueueFilePath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_uploadQueueFilePath));
            await File.WriteAllTextAsync(_uploadQueueFilePath, JsonSerializer.Serialize(new List<QueueFile>()));
        }

        var serializedQueuedFiles = await File.ReadAllTextAsync(_uploadQueueFilePath);
        try
        {
            var loadedQueueFiles = JsonSerializer.Deserialize<List<QueueFile>>(serializedQueuedFiles) ?? new List<QueueFile>();
            foreach (var queueFile in loadedQueueFiles)
            {
                // Every restored entry goes back to Queued, so interrupted or failed uploads start
                // again. If the JSON cannot be parsed, nothing is restored.
                queueFile.UploadStatus = UploadStatus.Queued;
                QueuedFiles.Add(queueFile);
            }
        }
        catch (Exception)
        {
        }
    }

    public async Task Upload(QueueFile queuedFile, CancellationToken cancellationToken = default)
    {
        try
        {
            if (cancellationToken.IsCancellationRequested)
                return;
            queuedFile.UploadStatus = UploadStatus.Uploading;

            var fileModel = FileModel.Create(queuedFile);
            if (!File.Exists(fileModel.LocalFilePath))
            {
                queuedFile.UploadStatus = UploadStatus.Failed;
                await PersistUploadQueue(cancellationToken);
                return;
            }

            PostStorageNodeResultModel uploadModel = null;
            try
            {
                var response = await _httpClient.CreateFile(queuedFile.ProjectId, fileModel);
                uploadModel = await _httpClient.ReadResponse<PostStorageNodeResultModel>(response);

                var isUploadConfirmed = await _storageService.UploadFile(fileModel, uploadModel, (uploadedBytes) =>
                {
                    // Converts bytes sent into a whole percentage. For example, 2,500,000 of
                    // 10,000,000 bytes gives 25.
                    queuedFile.PercentageUploaded =
                        (int)Math.Round((double)uploadedBytes / queuedFile.ContentLength * 100);
                }, cancellationToken);
                queuedFile.UploadStatus = isUploadConfirmed ? UploadStatus.Completed : UploadStatus.Failed;
                // A cancellation during the upload removes the server entry and re-queues the
                // file, even if the upload had already been confirmed.
                if (cancellationToken.IsCancellationRequested)
                {
                    await _httpClient.DeleteFileEntry(uploadModel.Id);
                    queuedFile.UploadStatus = UploadStatus.Queued;
                }
            }
            catch (Exception e)
            {
                // Server errors are told apart only by an exception message equal to the enum
                // name.
                if (e.Message.Equals(FileUploadExceptions.FileDuplicateException.ToString()))
                    queuedFile.UploadStatus = UploadStatus.Duplicate;
                else if (e.Message.Equals(FileUploadExceptions.FileNotInFlightLogsException.ToString()))
                    queuedFile.UploadStatus = UploadStatus.NotAssignable;
                else
                    queuedFile.UploadStatus = UploadStatus.Queued;
                await PersistUploadQueue(cancellationToken);
                if (uploadModel != null)
                    await _httpClient.DeleteFileEntry(uploadModel.Id);
            }

            await PersistUploadQueue(cancellationToken);
        }
        catch (Exception)
        {
            queuedFile.UploadStatus = UploadStatus.Failed;
            // Waits 10 seconds before returning. When cancellation is requested, this delay throws
            // instead.
            await Task.Delay(10000, cancellationToken);
        }
    }

    public async Task PersistUploadQueue(CancellationToken cancellationToken = default)
    {
        try
        {
            // Serializes concurrent writes so that two uploads finishing together do not write the
            // file at the same time.
            await _semaphoreSlim.WaitAsync();
            if (cancellationToken.IsCancellationRequested) return;
            // Completed, Duplicate and NotAssignable entries are left out of the file. Queued,
            // Uploading and Failed entries are saved and come back as Queued on restore.
            var queueFilesJson = JsonSerializer.Serialize(
                QueuedFiles.Where(x =>
                    x.UploadStatus != UploadStatus.Completed
                    && x.UploadStatus != UploadStatus.Duplicate
                    && x.UploadStatus != UploadStatus.NotAssignable
                ).ToList());
            await File.WriteAllTextAsync(_uploadQueueFilePath, queueFilesJson, cancellationToken);
        }
        finally
        {
            _semaphoreSlim.Release();
        }
    }
}
