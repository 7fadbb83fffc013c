/*
 * Runs end-to-end tests of sign-in, version and access checks, project loading, queue persistence
 * and uploads against the server fixture shared by the "Stub" collection. Every test builds its
 * services from the fixture's HTTP client, storage service and config, so all tests share one
 * server, one temporary storage folder and the persisted files on disk. RestoredQueue gives a
 * fresh queue loaded from what was last persisted, and Upload runs one file through such a queue.
 * Tests find what an upload stored by comparing the storage folders before and after it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Obtalia.Map2Plan.FileUploader.Models;
using Obtalia.Map2Plan.FileUploader.Services;
using Obtalia.Map2Plan.FileUploader.Util;
using SkiaSharp;
using Xunit;

namespace Obtalia.Map2Plan.FileUploader.Tests;

[Collection("Stub")]
public class JobTests(StubServer stub)
{
    // Projects of stubs/data.json: Solar Park Nord, and Bridge Inspection Rheinau, whose flight logs cover the photo's date.
    private static readonly Project SolarPark = new() { Id = Guid.Parse("a84e51c7-0d29-4b6f-8e13-5c7f92b0d6e4") };
    /// <summary>
    /// Its metadata supplies the coordinates, altitude and recording time checked in the last test.
    /// </summary>
    private static readonly string Photo = Path.Combine(StubServer.DataFolder, "photo.jpg");

    /// <summary>
    /// Sign-in writes the refresh token to this file and logout empties it; the test reads the file
    /// directly to see both.
    /// </summary>
    private static readonly string RefreshTokenFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObtaLiaUploader", "refreshToken.txt");

    /// <summary>
    /// Each call builds a new queue and loads the persisted entries, so a test sees what an earlier
    /// persist wrote rather than another queue's in-memory state.
    /// </summary>
    private async Task<UploadQueueService> RestoredQueue()
    {
        var queue = new UploadQueueService(stub.StorageService, stub.Map2PlanHttpClient);
        await queue.RestoreUploadQueue();
        return queue;
    }

    /// <summary>
    /// Returns the queue file so the test can read the status the upload left on it.
    /// </summary>
    private async Task<QueueFile> Upload(string path, Project project, CancellationToken cancellationToken = default)
    {
        var queueFile = QueueFile.Create(path, project);
        await (await RestoredQueue()).Upload(queueFile, cancellationToken);
        return queueFile;
    }

    [Fact]
    public async Task SignInGivesTheUserNameAndLogoutEmptiesTheRefreshTokenAndSignsOut()
    {
        var identityService = new IdentityService(stub.AppConfig);

        await identityService.Login();

        Assert.Equal("Anna Berger", identityService.UserName);
        Assert.NotEmpty(File.ReadAllText(RefreshTokenFile));

        identityService.Logout();
        // Logout is not awaited, so the test waits three seconds before checking that the token
        // file was emptied.
        await Task.Delay(3000);

        Assert.Empty(File.ReadAllText(RefreshTokenFile));

        // Signing in again after the token was cleared must write a new token.
        await identityService.Login();

        Assert.NotEmpty(File.ReadAllText(RefreshTokenFile));
    }

    [Fact]
    public async Task TellsOfTheNewestVersionAndOfMediaSyncAccess()
    {
        var newest = await new ToolsService(stub.Map2PlanHttpClient).GetNewestToolsModel();

        Assert.Equal("1.4.2", newest.Version);
        Assert.True(await new DomainSettingsService(stub.Map2PlanHttpClient).HasMediaSyncAccess());
    }

    [Fact]
    public async Task LoadsTheProjectsAndFiltersThemByDate()
    {
        var projectService = new ProjectService(stub.Map2PlanHttpClient, stub.IdentityService);
        ProjectFilter raised = null;
        projectService.ProjectFilterChanged += (_, filter) => raised = filter;
        var projectFilter = new ProjectFilter(new DateTime(2024, 1, 1), new DateTime(2025, 12, 31));

        await projectService.LoadData();
        projectService.SetFilter(projectFilter);

        Assert.Equal(3, projectService.AllProjects.Count);
        // Same, not Equal: the event must carry the very filter instance given to SetFilter.
        Assert.Same(projectFilter, raised);
        // Of the three loaded projects only two fall within the range, and sequence equality also
        // checks their order.
        Assert.Equal(["Bridge Inspection Rheinau", "Quarry Survey Ost"], projectService.FilteredProjects.Select(x => x.Name));
    }

    [Fact]
    public async Task QueuesAPathOnceAndRestoresTheQueueAsQueued()
    {
        var queue = await RestoredQueue();
        // Starts from an empty queue so entries persisted by earlier tests do not count.
        queue.QueuedFiles.Clear();

        await queue.AddToUploadQueue(QueueFile.Create(Photo, SolarPark));
        // Adding the same path a second time must still leave a single entry, which Single checks
        // below.
        await queue.AddToUploadQueue(QueueFile.Create(Photo, SolarPark));
        // Marked Failed before persisting, so a restored status of Queued shows that restore
        // resets the status.
        queue.QueuedFiles.Single().UploadStatus = UploadStatus.Failed;
        await queue.PersistUploadQueue();
        var restored = await RestoredQueue();
        // Empties and persists again so later restores start with no entries.
        queue.QueuedFiles.Clear();
        await queue.PersistUploadQueue();

        var restoredFile = Assert.Single(restored.QueuedFiles);
        Assert.Equal(Photo, restoredFile.LocalFilePath);
        Assert.Equal(UploadStatus.Queued, restoredFile.UploadStatus);
    }

    [Fact]
    public async Task UploadsAPhotoWithThumbnailsAndMarksTheSameFileAgainDuplicate()
    {
        // Snapshot of the storage folders, so the folder the upload creates can be found by
        // difference.
        var before = Directory.GetDirectories(stub.Storage);

        var first = await Upload(Photo, SolarPark);
        // Exactly one new folder must appear after the first upload.
        var stored = Assert.Single(Directory.GetDirectories(stub.Storage).Except(before));
        var second = await Upload(Photo, SolarPark);

        Assert.Equal(UploadStatus.Completed, first.UploadStatus);
        // Ordinal order puts the upper-case L, M and S before the lower-case p, giving this
        // sequence.
        Assert.Equal(["Large-Thumbnail.jpg", "Medium-Thumbnail.jpg", "Small-Thumbnail.jpg", "photo.jpg"],
            Directory.GetFiles(stored).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        Assert.Equal(File.ReadAllBytes(Photo), File.ReadAllBytes(Path.Combine(stored, "photo.jpg")));
        // The second upload of the same file with the same project ends as Duplicate rather than
        // Completed.
        Assert.Equal(UploadStatus.Duplicate, second.UploadStatus);
    }

    [Fact]
    public async Task MediaSyncUploadsIntoTheProjectOfItsFlightLogsAndRefusesAPhotoOutsideThem()
    {
        // With no project given, completion depends on the server placing the photo; a photo
        // outside every flight log ends as NotAssignable.
        var assigned = await Upload(Photo, null);
        var outside = await Upload(Path.Combine(StubServer.DataFolder, "outside-flight-logs.jpg"), null);

        Assert.Equal(UploadStatus.Completed, assigned.UploadStatus);
        Assert.Equal(UploadStatus.NotAssignable, outside.UploadStatus);
    }

    [Fact]
    public async Task AMissingFileFails()
    {
        // The queue file is created while the copy exists and the copy is then deleted, so the
        // upload meets a path that no longer exists.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "gone.jpg");
        File.Copy(Photo, path);
        var queueFile = QueueFile.Create(path, SolarPark);
        File.Delete(path);

        await (await RestoredQueue()).Upload(queueFile);

        Assert.Equal(UploadStatus.Failed, queueFile.UploadStatus);
    }

    [Fact]
    public async Task AStoppedUploadGoesBackToQueuedAndLeavesNothingStored()
    {
        var before = Directory.GetDirectories(stub.Storage);
        var cancellationTokenSource = new CancellationTokenSource();
        var queueFile = QueueFile.Create(Photo, new Project { Id = Guid.Parse("c51d7e08-92ab-4f3c-b6d1-8e4a0f27c953") });
        // Cancels as soon as the status turns Uploading, so cancellation lands during the
        // transfer; the file must go back to Queued and no storage folder may appear.
        queueFile.PropertyChanged += (_, _) =>
        {
            if (queueFile.UploadStatus == UploadStatus.Uploading) cancellationTokenSource.Cancel();
        };

        await (await RestoredQueue()).Upload(queueFile, cancellationTokenSource.Token);

        Assert.Equal(UploadStatus.Queued, queueFile.UploadStatus);
        Assert.Equal(before, Directory.GetDirectories(stub.Storage));
    }

    [Fact]
    public async Task ReadsThePhotoMetadataAndMakesProportionalThumbnails()
    {
        var output = Path.Combine(Directory.CreateTempSubdirectory().FullName, "small.jpg");

        var fileModel = FileModel.Create(QueueFile.Create(Photo, null));
        // Small at default quality must come out 120 by 90, a 4:3 size, matching the proportions
        // the test name expects.
        await ThumbnailGenerator.CreateThumbnail(ThumbnailSize.Small, Photo, ThumbnailGenerator.DefaultQuality, output);

        // Compared to six decimal places; the negative values mean south and west.
        Assert.Equal(-48.5, fileModel.Latitude, 6);
        Assert.Equal(-9.25, fileModel.Longitude, 6);
        Assert.Equal(312.5, fileModel.AbsoluteAltitude);
        Assert.Equal(new DateTime(2024, 5, 10, 10, 0, 0), fileModel.RecordedDate?.DateTime);
        using var thumbnail = SKBitmap.Decode(output);
        Assert.Equal((120, 90), (thumbnail.Width, thumbnail.Height));
    }
}
