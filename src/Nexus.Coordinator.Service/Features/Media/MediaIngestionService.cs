/*
 * Takes thumbnails and optional proxies from workers or local preparation into the media
 * catalogue. For a worker, BeginAsync validates the request and creates pending transfer rows, the
 * Write methods stream each file to a temporary path, and CompleteAsync checks each file and
 * commits. CommitLocalAsync checks files already on disk and reaches the same commit. CommitAsync
 * places files under the storage root, then upserts media, version, source, metadata, thumbnail,
 * proxy and AI rows in one transaction, recounts the folder and queues frontend outbox records.
 * Removal either moves a media to another folder that still holds a source, or deletes its
 * dependent rows and then its stored files.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Nexus.Contracts.Media;
using Nexus.Contracts.SharedFolders;
using Nexus.Contracts.Workers;
using Nexus.FileTransfer;
using Nexus.Coordinator.Service.Data;
using Nexus.Coordinator.Service.Features.Ai;
using Nexus.Coordinator.Service.Features.SharedFolders;
using Nexus.Coordinator.Service.Options;

namespace Nexus.Coordinator.Service.Features.Media;

/// <summary>
/// All helpers share the injected context, so an entity that one helper adds or changes is written
/// by whichever SaveChangesAsync call comes next. Every timestamp comes from clock.
/// </summary>
public sealed class MediaIngestionService(CoordinatorDbContext database, CoordinatorOptions options,
    AiIngestionService ai, AiProcessingService aiScheduler, TimeProvider clock)
{
  /// <summary>
  /// Web defaults with enums written as names. The same options serialize RequestJson in
  /// EnsureTransferAsync and read it back in ReadRequest and Matches, so both sides must keep using
  /// this instance.
  /// </summary>
  private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web){Converters={new JsonStringEnumConverter()}};
  /// <summary>
  /// Order matters: validation and the owner check run before the duplicate check, so a committed
  /// confirmation is only returned to the owning worker. If this version is already committed, the
  /// upload id is Guid.Empty and the confirmation is returned, so nothing needs uploading.
  /// Otherwise the thumbnail transfer id becomes the upload id. A proxy transfer is created only
  /// for a Ready proxy, and ValidProxy guarantees that its Length and Checksum are set. Later calls
  /// find the proxy transfer by worker, media and version, never by its own id.
  /// </summary>
  public async Task<BeginMediaUploadResponse>BeginAsync(Guid workerId,BeginMediaUploadRequest request,CancellationToken cancellationToken){Validate(request);await RequireApprovedFolderAsync(request.SharedFolderId,workerId,cancellationToken);var existing=await ExistingConfirmationAsync(request,workerId,cancellationToken);if(existing!=null)return new(Guid.Empty,existing);var thumbnail=await EnsureTransferAsync(workerId,request,FileTransferType.Thumbnail,request.ThumbnailLength,request.ThumbnailChecksum,cancellationToken);if(request.Proxy?.State==ProxyState.Ready)await EnsureTransferAsync(workerId,request,FileTransferType.Proxy,request.Proxy.Length!.Value,request.Proxy.Checksum!,cancellationToken);return new(thumbnail.Id,null);}
  /// <summary>
  /// Returns the ids that the coordinator still needs. An item is reported if it has no catalogue
  /// row, or if this worker has no source row that matches all four of media, folder, version and
  /// source checksum. Example: a source row at version 2 and an item asking about version 3 puts
  /// that media id in the result. The tuple set compares by value. An empty list returns at once,
  /// and more than 500 items throws.
  /// </summary>
  public async Task<MediaAvailabilityResponse>ReadAvailabilityAsync(Guid workerId,IReadOnlyList<MediaAvailabilityItem>items,CancellationToken cancellationToken)
  {if(items.Count==0)return new([]);if(items.Count>500)throw new InvalidOperationException("Too many Media records were requested.");var mediaIds=items.Select(item=>item.MediaId).Distinct().ToList();var sourceRows=await database.MediaSourceLocations.AsNoTracking().Where(source=>source.WorkerId==workerId&&mediaIds.Contains(source.MediaId)).Select(source=>new{source.MediaId,source.SharedFolderId,source.ProcessingVersion,source.SourceChecksum}).ToListAsync(cancellationToken);var available=sourceRows.Select(source=>(source.MediaId,source.SharedFolderId,source.ProcessingVersion,source.SourceChecksum)).ToHashSet();var catalog=(await database.Media.AsNoTracking().Where(media=>mediaIds.Contains(media.Id)).Select(media=>media.Id).ToListAsync(cancellationToken)).ToHashSet();return new(items.Where(item=>!catalog.Contains(item.MediaId)||!available.Contains((item.MediaId,item.SharedFolderId,item.ProcessingVersion,item.SourceChecksum))).Select(item=>item.MediaId).Distinct().ToList());}
  /// <summary>
  /// The upload id is the thumbnail transfer's own id.
  /// </summary>
  public Task WriteThumbnailAsync(Guid workerId,Guid uploadId,Stream content,CancellationToken cancellationToken)=>WriteAsync(workerId,uploadId,FileTransferType.Thumbnail,content,cancellationToken);
  /// <summary>
  /// A proxy is addressed by the thumbnail's upload id. Its row is found through the thumbnail's
  /// media and version, and the call throws when Begin created no proxy transfer, as happens for a
  /// Failed proxy.
  /// </summary>
  public async Task WriteProxyAsync(Guid workerId,Guid uploadId,Stream content,CancellationToken cancellationToken){var thumbnail=await FindThumbnailTransferAsync(workerId,uploadId,cancellationToken);var proxy=await database.FileTransfers.SingleOrDefaultAsync(item=>item.WorkerId==workerId&&item.MediaId==thumbnail.MediaId&&item.ProcessingVersion==thumbnail.ProcessingVersion&&item.Type==FileTransferType.Proxy,cancellationToken)??throw new InvalidOperationException("Proxy upload was not requested.");await WriteAsync(workerId,proxy.Id,FileTransferType.Proxy,content,cancellationToken);}
  /// <summary>
  /// The request is read back from the thumbnail transfer's stored JSON rather than taken from the
  /// caller, so the commit uses exactly what Begin validated. Each file's length and checksum are
  /// checked against the values stored at Begin.
  /// </summary>
  public async Task<MediaCommitConfirmation>CompleteAsync(Guid workerId,Guid uploadId,CancellationToken cancellationToken)
  {var thumbnail=await FindThumbnailTransferAsync(workerId,uploadId,cancellationToken);var request=ReadRequest(thumbnail);await ValidateTransferAsync(thumbnail,cancellationToken);FileTransferRecord? proxy=null;if(request.Proxy?.State==ProxyState.Ready){proxy=await FindProxyTransferAsync(workerId,request,cancellationToken);await ValidateTransferAsync(proxy,cancellationToken);}
    // Both transfer rows go to the commit so they are marked Completed in its save; OfType drops a
    // null proxy. preserveSource is false, so the temporary files are moved.
    return await CommitAsync(request,workerId,thumbnail.TemporaryPath,proxy?.TemporaryPath,new[]{thumbnail,proxy}.OfType<FileTransferRecord>().ToList(),false,cancellationToken);
  }
  /// <summary>
  /// A null worker id means the folder must have no worker owner. A committed duplicate returns
  /// before any file is read. The caller's files are copied, never moved, so they survive a failed
  /// commit.
  /// </summary>
  public async Task<MediaCommitConfirmation>CommitLocalAsync(BeginMediaUploadRequest request,string thumbnailPath,string? proxyPath,CancellationToken cancellationToken)
  {Validate(request);await RequireApprovedFolderAsync(request.SharedFolderId,null,cancellationToken);var existing=await ExistingConfirmationAsync(request,null,cancellationToken);if(existing!=null)return existing;await ValidateFileAsync(thumbnailPath,request.ThumbnailLength,request.ThumbnailChecksum,"Thumbnail",cancellationToken);if(request.Proxy?.State==ProxyState.Ready)await ValidateFileAsync(proxyPath!,request.Proxy.Length!.Value,request.Proxy.Checksum!,"Proxy",cancellationToken);return await CommitAsync(request,null,thumbnailPath,proxyPath,[],true,cancellationToken);}
  /// <summary>
  /// Does nothing unless this worker holds the source row for that media and folder.
  /// </summary>
  public async Task RemoveAsync(Guid workerId,MediaRemoved removal,CancellationToken cancellationToken)
  {var source=await database.MediaSourceLocations.SingleOrDefaultAsync(item=>item.MediaId==removal.MediaId&&item.SharedFolderId==removal.SharedFolderId&&item.WorkerId==workerId,cancellationToken);if(source!=null)await RemoveMediaAsync(source.MediaId,source.SharedFolderId,cancellationToken);}
  /// <summary>
  /// No ownership check applies here, unlike RemoveAsync.
  /// </summary>
  public Task RemoveLocalAsync(Guid mediaId,Guid folderId,CancellationToken cancellationToken)=>RemoveMediaAsync(mediaId,folderId,cancellationToken);
  /// <summary>
  /// Each media of the folder is removed from it as RemoveMediaAsync does. Preparation directories
  /// are removed only after the database changes are saved.
  /// </summary>
  public async Task RemoveFolderAsync(Guid folderId,CancellationToken cancellationToken)
  {var preparations=await database.LocalMediaPreparations.Where(item=>item.SharedFolderId==folderId).ToListAsync(cancellationToken);var sourceMedia=await database.MediaSourceLocations.AsNoTracking().Where(item=>item.SharedFolderId==folderId).Select(item=>item.MediaId).ToListAsync(cancellationToken);var catalogMedia=await database.Media.AsNoTracking().Where(item=>item.SharedFolderId==folderId).Select(item=>item.Id).ToListAsync(cancellationToken);foreach(var mediaId in sourceMedia.Concat(catalogMedia).Distinct())await RemoveMediaAsync(mediaId,folderId,cancellationToken);
    // The ids above combine source rows and catalogue rows, so a media whose catalogue row points
    // at this folder is removed even with no source row here. The preparation rows are loaded
    // tracked but left unchanged until after the loop, so they are deleted by this final save.
    database.LocalMediaPreparations.RemoveRange(preparations);await database.SaveChangesAsync(cancellationToken);foreach(var directory in preparations.Select(item=>item.TemporaryDirectory).Distinct())DeleteDirectory(directory);
  }
  /// <summary>
  /// Stored files are placed before any row is written, so a failure in any later step rolls back
  /// the transaction and deletes the destination paths that held no file before. A retry then
  /// starts with no new catalogue rows and no new stored files, while files an earlier commit of
  /// this version stored stay for the rows that still point at them. For local commits,
  /// preserveSource copies the file instead of moving it, so the caller's prepared file survives
  /// the rollback.
  /// </summary>
  private async Task<MediaCommitConfirmation>CommitAsync(BeginMediaUploadRequest request,Guid? workerId,string temporaryThumbnail,string? temporaryProxy,IReadOnlyList<FileTransferRecord>transfers,bool preserveSource,CancellationToken cancellationToken)
  {var thumbnailPath=ThumbnailPath(request.MediaId,request.ProcessingVersion);var proxyPath=request.Proxy?.State==ProxyState.Ready?ProxyPath(request.MediaId,request.ProcessingVersion,request.Proxy.Resolution,request.MediaType):null;var storedThumbnail=File.Exists(thumbnailPath);var storedProxy=proxyPath!=null&&File.Exists(proxyPath);await using var transaction=await database.Database.BeginTransactionAsync(cancellationToken);try
    {await RequireApprovedFolderAsync(request.SharedFolderId,workerId,cancellationToken);Place(temporaryThumbnail,thumbnailPath,preserveSource);if(proxyPath!=null)Place(temporaryProxy!,proxyPath,preserveSource);var media=await UpsertMediaAsync(request,cancellationToken);await aiScheduler.SupersedeAsync(media.Id,media.CurrentVersion,cancellationToken);await UpsertVersionAsync(request,cancellationToken);await UpsertSourceAsync(request,workerId,cancellationToken);await UpsertMetadataAsync(request,cancellationToken);await UpsertThumbnailAsync(request,thumbnailPath,cancellationToken);await UpsertProxyAsync(request,proxyPath,cancellationToken);await ai.ApplyInitialAsync(request,workerId,cancellationToken);foreach(var transfer in transfers){transfer.State=FileTransferState.Completed;transfer.CompletedAt=clock.GetUtcNow();transfer.ReceivedLength=transfer.ExpectedLength;}
      // The first save writes the new rows, because UpdateFolderAsync counts sources and proxies
      // by querying the database. The second save writes the folder. Both run inside the
      // transaction, so a rollback undoes both.
      AddMediaOutbox(media);await database.SaveChangesAsync(cancellationToken);await UpdateFolderAsync(request.SharedFolderId,cancellationToken);await database.SaveChangesAsync(cancellationToken);await transaction.CommitAsync(cancellationToken);
      // The confirmation is built from the request rather than from stored rows.
      return Confirmation(request);
    }catch{await transaction.RollbackAsync(CancellationToken.None);if(!storedThumbnail)Delete(thumbnailPath);if(!storedProxy)Delete(proxyPath);throw;}
  }
  /// <summary>
  /// Kind and CreatedAt are set only when the row is created, and PublishedAt only the first time.
  /// An older version is rejected, while the same version may overwrite. Example: with
  /// CurrentVersion 4, a request for version 3 throws and a request for version 4 rewrites the row.
  /// </summary>
  private async Task<MediaRecord>UpsertMediaAsync(BeginMediaUploadRequest request,CancellationToken cancellationToken){var media=await database.Media.FindAsync([request.MediaId],cancellationToken);if(media==null){media=new MediaRecord{Id=request.MediaId,Kind=MediaKind.Original,SharedFolderId=request.SharedFolderId,CreatedAt=clock.GetUtcNow(),FileName=request.FileName,Type=ToDataType(request.MediaType)};database.Media.Add(media);}if(media.CurrentVersion>request.ProcessingVersion)throw new InvalidOperationException("A newer Media version is already committed.");media.FileName=request.FileName;media.Type=ToDataType(request.MediaType);media.State=MediaCatalogState.Ready;media.ContentChecksum=request.SourceChecksum;media.CurrentVersion=request.ProcessingVersion;media.PublishedAt??=clock.GetUtcNow();return media;}
  /// <summary>
  /// Insert-only: a repeated commit of the same version keeps the source data that was recorded
  /// first.
  /// </summary>
  private async Task UpsertVersionAsync(BeginMediaUploadRequest request,CancellationToken cancellationToken){if(await database.MediaVersions.FindAsync([request.MediaId,request.ProcessingVersion],cancellationToken)==null)database.MediaVersions.Add(new MediaVersionRecord{MediaId=request.MediaId,Version=request.ProcessingVersion,SourceChecksum=request.SourceChecksum,SourceFileSize=request.SourceFileSize,SourceModifiedAt=request.SourceModifiedAt,CreatedAt=clock.GetUtcNow()});}
  /// <summary>
  /// There is one source row per media and folder. WorkerId, path, checksum and version are
  /// overwritten on each commit, so ownership follows the latest commit. A row that was just
  /// created is still Detached and must be added; a row that was found is already tracked.
  /// </summary>
  private async Task UpsertSourceAsync(BeginMediaUploadRequest request,Guid? workerId,CancellationToken cancellationToken){var source=await database.MediaSourceLocations.SingleOrDefaultAsync(item=>item.MediaId==request.MediaId&&item.SharedFolderId==request.SharedFolderId,cancellationToken)??new MediaSourceLocation{Id=Guid.NewGuid(),MediaId=request.MediaId,SharedFolderId=request.SharedFolderId,RelativePath=request.RelativePath,SourceChecksum=request.SourceChecksum};source.WorkerId=workerId;source.RelativePath=request.RelativePath;source.SourceChecksum=request.SourceChecksum;source.ProcessingVersion=request.ProcessingVersion;source.Availability=OriginalAvailability.Available;source.IsCurrent=true;if(database.Entry(source).State==EntityState.Detached)database.MediaSourceLocations.Add(source);}
  /// <summary>
  /// Insert-only per media and version, so a later commit of the same version does not replace the
  /// metadata.
  /// </summary>
  private async Task UpsertMetadataAsync(BeginMediaUploadRequest request,CancellationToken cancellationToken){if(await database.MediaMetadata.FindAsync([request.MediaId,request.ProcessingVersion],cancellationToken)!=null)return;var metadata=request.Metadata;database.MediaMetadata.Add(new MediaMetadataRecord{MediaId=request.MediaId,ProcessingVersion=request.ProcessingVersion,FileSizeBytes=metadata.FileSizeBytes,Format=metadata.Format,VideoCodec=metadata.VideoCodec,AudioCodec=metadata.AudioCodec,DurationSeconds=metadata.DurationSeconds,Width=metadata.Width,Height=metadata.Height,FrameRate=metadata.FrameRate});}
  /// <summary>
  /// Insert-only. Because the path depends only on media and version, a recommit overwrites the
  /// same file and the existing row still points at it.
  /// </summary>
  private async Task UpsertThumbnailAsync(BeginMediaUploadRequest request,string path,CancellationToken cancellationToken){if(await database.Thumbnails.AnyAsync(item=>item.MediaId==request.MediaId&&item.ProcessingVersion==request.ProcessingVersion,cancellationToken))return;database.Thumbnails.Add(new ThumbnailRecord{Id=Guid.NewGuid(),MediaId=request.MediaId,ProcessingVersion=request.ProcessingVersion,StoragePath=path,Length=request.ThumbnailLength,Checksum=request.ThumbnailChecksum,CreatedAt=clock.GetUtcNow()});}
  /// <summary>
  /// Image requests carry no proxy, so no proxy row is written for them. Resolution is also set on
  /// creation because a new row is built before its fields are assigned.
  /// </summary>
  private async Task UpsertProxyAsync(BeginMediaUploadRequest request,string? path,CancellationToken cancellationToken)
  {if(request.Proxy==null)return;var proxy=await database.Proxies.SingleOrDefaultAsync(item=>item.MediaId==request.MediaId&&item.ProcessingVersion==request.ProcessingVersion,cancellationToken);proxy??=new ProxyRecord{Id=Guid.NewGuid(),MediaId=request.MediaId,ProcessingVersion=request.ProcessingVersion,Resolution=request.Proxy!.Resolution,CreatedAt=clock.GetUtcNow()};
    // Updated on every commit. For a Failed proxy the path is null, because CommitAsync passes no
    // proxy path, and the completion time is cleared while the error is kept.
    proxy.State=ToDataState(request.Proxy!.State);proxy.Resolution=request.Proxy.Resolution;proxy.StoragePath=path;proxy.Length=request.Proxy.Length;proxy.Checksum=request.Proxy.Checksum;proxy.Error=request.Proxy.Error;proxy.CompletedAt=request.Proxy.State==ProxyState.Ready?clock.GetUtcNow():null;if(database.Entry(proxy).State==EntityState.Detached)database.Proxies.Add(proxy);
  }
  /// <summary>
  /// A version counts as committed only if current version, content checksum and thumbnail checksum
  /// all match, the thumbnail file exists, and the proxy and AI checks pass. The media is loaded
  /// tracked so that the file name and source updates can be detected. If nothing changed, the
  /// confirmation returns with no writes. A repeat from another folder adds a source row there and
  /// recounts only the request's folder.
  /// </summary>
  private async Task<MediaCommitConfirmation?>ExistingConfirmationAsync(BeginMediaUploadRequest request,Guid? workerId,CancellationToken cancellationToken)
  {var media=await database.Media.SingleOrDefaultAsync(item=>item.Id==request.MediaId,cancellationToken);var thumbnail=await database.Thumbnails.AsNoTracking().SingleOrDefaultAsync(item=>item.MediaId==request.MediaId&&item.ProcessingVersion==request.ProcessingVersion,cancellationToken);var completed=media?.CurrentVersion==request.ProcessingVersion&&media.ContentChecksum==request.SourceChecksum&&thumbnail?.Checksum==request.ThumbnailChecksum&&File.Exists(thumbnail.StoragePath)&&await ExistingProxyMatchesAsync(request,cancellationToken)&&await ExistingAiMatchesAsync(request,cancellationToken);if(!completed)return null;await UpsertSourceAsync(request,workerId,cancellationToken);media!.FileName=request.FileName;if(database.ChangeTracker.HasChanges()){AddMediaOutbox(media);await database.SaveChangesAsync(cancellationToken);await UpdateFolderAsync(request.SharedFolderId,cancellationToken);await database.SaveChangesAsync(cancellationToken);}return Confirmation(request);
  }
  /// <summary>
  /// A missing proxy in the request matches. Otherwise state and resolution must match. For Failed
  /// nothing more is compared; for Ready the checksum must match and the stored file must exist.
  /// </summary>
  private async Task<bool>ExistingProxyMatchesAsync(BeginMediaUploadRequest request,CancellationToken cancellationToken)
  {if(request.Proxy==null)return true;var proxy=await database.Proxies.AsNoTracking().SingleOrDefaultAsync(item=>item.MediaId==request.MediaId&&item.ProcessingVersion==request.ProcessingVersion,cancellationToken);if(proxy==null||proxy.State!=ToDataState(request.Proxy.State)||proxy.Resolution!=request.Proxy.Resolution)return false;return request.Proxy.State==ProxyState.Failed||(proxy.Checksum==request.Proxy.Checksum&&proxy.StoragePath!=null&&File.Exists(proxy.StoragePath));
  }
  /// <summary>
  /// Only Ready maps to Ready; every other AI state is expected as Failed.
  /// </summary>
  private async Task<bool>ExistingAiMatchesAsync(BeginMediaUploadRequest request,CancellationToken cancellationToken)
  {if(request.Ai==null)return true;var analysis=await database.AiAnalyses.AsNoTracking().SingleOrDefaultAsync(item=>item.MediaId==request.MediaId&&item.ProcessingVersion==request.ProcessingVersion,cancellationToken);return analysis!=null&&analysis.InputChecksum==request.Ai.InputChecksum&&analysis.State==(request.Ai.State==AiState.Ready?MediaProcessState.Ready:MediaProcessState.Failed);
  }
  /// <summary>
  /// Media that still has a source in another folder is moved to that folder rather than deleted.
  /// The current source is preferred because IsCurrent sorts first in descending order. Both the
  /// old and the new folder counters are recalculated inside the same transaction.
  /// Otherwise stored paths are read before the transaction starts, because the rows that hold
  /// them are deleted inside it. Files are removed only after the commit, so a failed removal
  /// never leaves catalogue rows pointing at missing files. Children are deleted before the media
  /// row: tags before analyses, and sources before media.
  /// </summary>
  private async Task RemoveMediaAsync(Guid mediaId,Guid folderId,CancellationToken cancellationToken)
  {var remainingSource=await database.MediaSourceLocations.AsNoTracking().Where(source=>source.MediaId==mediaId&&source.SharedFolderId!=folderId).OrderByDescending(source=>source.IsCurrent).FirstOrDefaultAsync(cancellationToken);if(remainingSource!=null){await using var moving=await database.Database.BeginTransactionAsync(cancellationToken);await database.MediaSourceLocations.Where(source=>source.MediaId==mediaId&&source.SharedFolderId==folderId).ExecuteDeleteAsync(cancellationToken);await database.Media.Where(item=>item.Id==mediaId&&item.SharedFolderId==folderId).ExecuteUpdateAsync(update=>update.SetProperty(item=>item.SharedFolderId,remainingSource.SharedFolderId),cancellationToken);await UpdateFolderAsync(folderId,cancellationToken);await UpdateFolderAsync(remainingSource.SharedFolderId,cancellationToken);database.FrontendOutbox.Add(new FrontendOutboxRecord{Type="MediaChanged",EntityId=mediaId,Version=clock.GetUtcNow().Ticks,Payload=JsonSerializer.Serialize(new{MediaId=mediaId,folderId}),CreatedAt=clock.GetUtcNow()});await database.SaveChangesAsync(cancellationToken);await moving.CommitAsync(cancellationToken);return;}
    // The media row is read before the transaction because RemoveUserTagsAsync needs it after the
    // row is gone. The cancellation is saved before the bulk deletes because ExecuteDeleteAsync
    // runs immediately and bypasses the change tracker. Transfers of type Original are not
    // deleted.
    var removed=await database.Media.AsNoTracking().SingleOrDefaultAsync(item=>item.Id==mediaId,cancellationToken);var paths=await database.Thumbnails.Where(item=>item.MediaId==mediaId).Select(item=>item.StoragePath).ToListAsync(cancellationToken);paths.AddRange(await database.Proxies.Where(item=>item.MediaId==mediaId&&item.StoragePath!=null).Select(item=>item.StoragePath!).ToListAsync(cancellationToken));await using var transaction=await database.Database.BeginTransactionAsync(cancellationToken);await aiScheduler.CancelForMediaAsync(mediaId,AiCancellationReason.Removed,cancellationToken);await database.SaveChangesAsync(cancellationToken);var analyses=await database.AiAnalyses.Where(item=>item.MediaId==mediaId).Select(item=>item.Id).ToListAsync(cancellationToken);await database.AiTags.Where(item=>analyses.Contains(item.AnalysisId)).ExecuteDeleteAsync(cancellationToken);await database.AiAnalyses.Where(item=>item.MediaId==mediaId).ExecuteDeleteAsync(cancellationToken);await database.Proxies.Where(item=>item.MediaId==mediaId).ExecuteDeleteAsync(cancellationToken);await database.FileTransfers.Where(item=>item.MediaId==mediaId&&item.Type!=FileTransferType.Original).ExecuteDeleteAsync(cancellationToken);await database.MediaMetadata.Where(item=>item.MediaId==mediaId).ExecuteDeleteAsync(cancellationToken);await database.Thumbnails.Where(item=>item.MediaId==mediaId).ExecuteDeleteAsync(cancellationToken);await database.MediaVersions.Where(item=>item.MediaId==mediaId).ExecuteDeleteAsync(cancellationToken);await database.MediaSourceLocations.Where(item=>item.MediaId==mediaId).ExecuteDeleteAsync(cancellationToken);await database.Media.Where(item=>item.Id==mediaId).ExecuteDeleteAsync(cancellationToken);if(removed!=null)await RemoveUserTagsAsync(removed,cancellationToken);
    // Removed marks this record apart from the move notice. Ticks serve as the version because the
    // media row no longer exists.
    database.FrontendOutbox.Add(new FrontendOutboxRecord{Type="MediaChanged",EntityId=mediaId,Version=clock.GetUtcNow().Ticks,Payload=JsonSerializer.Serialize(new{MediaId=mediaId,folderId,Removed=true}),CreatedAt=clock.GetUtcNow()});
    // The folder is recounted after the deletes within the same transaction. Files are deleted
    // only after the commit, and Delete skips paths that no longer exist.
    await UpdateFolderAsync(folderId,cancellationToken);await database.SaveChangesAsync(cancellationToken);await transaction.CommitAsync(cancellationToken);foreach(var path in paths)Delete(path);
  }
  /// <summary>
  /// Called after the media row is deleted, so the query only finds other originals. When the
  /// checksum is known and another original still has the same checksum, the user tags are kept for
  /// it.
  /// </summary>
  private async Task RemoveUserTagsAsync(MediaRecord removed,CancellationToken cancellationToken)
  {var checksum=removed.ContentChecksum;if(removed.Kind==MediaKind.Original&&MediaContentScope.IsKnownChecksum(checksum)&&await database.Media.AnyAsync(item=>item.Kind==MediaKind.Original&&item.ContentChecksum==checksum,cancellationToken))return;
    // Deletes every user tag under the scope key of the removed media.
    var scopeKey=MediaContentScope.For(removed);await database.UserTags.Where(tag=>tag.ScopeKey==scopeKey).ExecuteDeleteAsync(cancellationToken);
  }
  /// <summary>
  /// Counts come from the database, so callers save first. ProxyState is null when the folder has
  /// no non-image media. It is Failed if any current-version proxy failed, Completed only when
  /// there are at least as many proxies as required media and all are Ready, and Processing
  /// otherwise. Example: three videos and two Ready proxies give Processing. Version rises on every
  /// call, and a missing folder throws, which rolls back the caller's transaction.
  /// </summary>
  private async Task UpdateFolderAsync(Guid folderId,CancellationToken cancellationToken){var folder=await database.SharedFolders.FindAsync([folderId],cancellationToken)??throw new InvalidOperationException("Shared folder was not found.");folder.CommittedFileCount=await database.MediaSourceLocations.CountAsync(item=>item.SharedFolderId==folderId,cancellationToken);var media=database.Media.Where(item=>item.SharedFolderId==folderId&&item.Type!=MediaType.Image);var proxies=await media.Join(database.Proxies,item=>new{MediaId=item.Id,Version=item.CurrentVersion},proxy=>new{proxy.MediaId,Version=proxy.ProcessingVersion},(_,proxy)=>proxy.State).ToListAsync(cancellationToken);var requiredMedia=await database.Media.CountAsync(item=>item.SharedFolderId==folderId&&item.Type!=MediaType.Image,cancellationToken);folder.ProxyState=requiredMedia==0?null:proxies.Any(state=>state==MediaProcessState.Failed)?SharedFolderProcessState.Failed:proxies.Count>=requiredMedia&&proxies.All(state=>state==MediaProcessState.Ready)?SharedFolderProcessState.Completed:SharedFolderProcessState.Processing;await ai.ApplyFolderStateAsync(folder,cancellationToken);folder.State=SharedFolderStateRules.Calculate(folder);folder.Version++;database.FrontendOutbox.Add(new FrontendOutboxRecord{Type="SharedFolderChanged",EntityId=folder.Id,Version=folder.Version,Payload=JsonSerializer.Serialize(new{folder.Id}),CreatedAt=clock.GetUtcNow()});}
  /// <summary>
  /// Idempotent per worker, media, version and type. A repeated Begin returns the same row only if
  /// length, checksum, source checksum, folder and proxy all match, and otherwise throws. A new row
  /// is saved at once, outside any transaction, and its temporary path comes from its own id.
  /// </summary>
  private async Task<FileTransferRecord>EnsureTransferAsync(Guid workerId,BeginMediaUploadRequest request,FileTransferType type,long length,string checksum,CancellationToken cancellationToken)
  {var transfer=await database.FileTransfers.SingleOrDefaultAsync(item=>item.WorkerId==workerId&&item.MediaId==request.MediaId&&item.ProcessingVersion==request.ProcessingVersion&&item.Type==type,cancellationToken);if(transfer!=null){if(transfer.ExpectedLength!=length||transfer.ExpectedChecksum!=checksum||!Matches(transfer,request))throw new InvalidOperationException("Media version conflicts with its existing upload.");return transfer;}var id=Guid.NewGuid();transfer=new FileTransferRecord{Id=id,OperationId=Guid.NewGuid(),WorkerId=workerId,MediaId=request.MediaId,ProcessingVersion=request.ProcessingVersion,Type=type,State=FileTransferState.Pending,ExpectedLength=length,ExpectedChecksum=checksum,TemporaryPath=TransferPath(id),RequestJson=JsonSerializer.Serialize(request,Json),CreatedAt=clock.GetUtcNow()};database.FileTransfers.Add(transfer);await database.SaveChangesAsync(cancellationToken);return transfer;}
  /// <summary>
  /// FileMode.Create replaces the whole file, so a retried write starts over. Oversize is detected
  /// only after the full copy, and the throw skips the state update. A shorter file is accepted
  /// here and rejected at completion.
  /// </summary>
  private async Task WriteAsync(Guid workerId,Guid uploadId,FileTransferType type,Stream content,CancellationToken cancellationToken){var transfer=await database.FileTransfers.SingleOrDefaultAsync(item=>item.Id==uploadId&&item.WorkerId==workerId&&item.Type==type,cancellationToken)??throw new InvalidOperationException("Media upload was not found.");Directory.CreateDirectory(Path.GetDirectoryName(transfer.TemporaryPath)!);await using var output=new FileStream(transfer.TemporaryPath,FileMode.Create,FileAccess.Write,FileShare.None,1048576,true);await content.CopyToAsync(output,cancellationToken);if(output.Length>transfer.ExpectedLength)throw new InvalidOperationException($"{type} is larger than declared.");transfer.ReceivedLength=output.Length;transfer.State=FileTransferState.Transferring;await database.SaveChangesAsync(cancellationToken);}
  /// <summary>
  /// Compares the file with the length and checksum recorded at Begin.
  /// </summary>
  private async Task ValidateTransferAsync(FileTransferRecord transfer,CancellationToken cancellationToken)=>await ValidateFileAsync(transfer.TemporaryPath,transfer.ExpectedLength,transfer.ExpectedChecksum,transfer.Type.ToString(),cancellationToken);
  /// <summary>
  /// A null path, a missing file, a wrong length and a wrong checksum all give the same error. The
  /// length is checked first, so the checksum is read only when sizes agree.
  /// </summary>
  private static async Task ValidateFileAsync(string path,long length,string checksum,string name,CancellationToken cancellationToken){if(path==null||!File.Exists(path)||new FileInfo(path).Length!=length||await FileChecksum.ReadSha256Async(path,cancellationToken)!=checksum)throw new InvalidOperationException($"{name} length or checksum does not match.");}
  /// <summary>
  /// A null worker id requires a folder whose WorkerId is null. CommitAsync calls this again inside
  /// its transaction, so an approval withdrawn between Begin and Complete still fails the commit.
  /// </summary>
  private async Task RequireApprovedFolderAsync(Guid folderId,Guid? workerId,CancellationToken cancellationToken){var folder=await database.SharedFolders.AsNoTracking().SingleOrDefaultAsync(item=>item.Id==folderId,cancellationToken);if(folder==null||folder.ApprovalState!=SharedFolderApprovalState.Approved||folder.WorkerId!=workerId)throw new InvalidOperationException("Shared folder is not approved for this owner.");if(workerId is Guid id&&!await database.Workers.AsNoTracking().AnyAsync(worker=>worker.Id==id&&worker.RegistrationState==WorkerRegistrationState.Approved,cancellationToken))throw new InvalidOperationException("Worker is not approved.");}
  /// <summary>
  /// Filtering by worker means another worker's upload id is reported as not found.
  /// </summary>
  private async Task<FileTransferRecord>FindThumbnailTransferAsync(Guid workerId,Guid uploadId,CancellationToken cancellationToken)=>await database.FileTransfers.SingleOrDefaultAsync(item=>item.Id==uploadId&&item.WorkerId==workerId&&item.Type==FileTransferType.Thumbnail,cancellationToken)??throw new InvalidOperationException("Media upload was not found.");
  /// <summary>
  /// Only used for Ready proxies, whose transfer Begin created.
  /// </summary>
  private async Task<FileTransferRecord>FindProxyTransferAsync(Guid workerId,BeginMediaUploadRequest request,CancellationToken cancellationToken)=>await database.FileTransfers.SingleOrDefaultAsync(item=>item.WorkerId==workerId&&item.MediaId==request.MediaId&&item.ProcessingVersion==request.ProcessingVersion&&item.Type==FileTransferType.Proxy,cancellationToken)??throw new InvalidOperationException("Proxy upload was not found.");
  /// <summary>
  /// Uses CurrentVersion as the outbox version.
  /// </summary>
  private void AddMediaOutbox(MediaRecord media)=>database.FrontendOutbox.Add(new FrontendOutboxRecord{Type="MediaChanged",EntityId=media.Id,Version=media.CurrentVersion,Payload=JsonSerializer.Serialize(new{MediaId=media.Id}),CreatedAt=clock.GetUtcNow()});
  /// <summary>
  /// The storage root is expanded and made absolute on each call. Files go under Temp/Transfers,
  /// Thumbnails/{mediaId}/{version}.jpg and Proxies/{mediaId}/{version}-{resolution}, with .m4a for
  /// audio and .mp4 otherwise; for example, version 2 of a video becomes "2-" plus the resolution
  /// plus ".mp4".
  /// </summary>
  private static BeginMediaUploadRequest ReadRequest(FileTransferRecord transfer)=>JsonSerializer.Deserialize<BeginMediaUploadRequest>(transfer.RequestJson,Json)!;private string TransferPath(Guid id)=>Path.Combine(StorageRoot(),"Temp","Transfers",id+".part");private string ThumbnailPath(Guid mediaId,int version)=>Path.Combine(StorageRoot(),"Thumbnails",mediaId.ToString("D"),$"{version}.jpg");private string ProxyPath(Guid mediaId,int version,string resolution,MediaFileType type)=>Path.Combine(StorageRoot(),"Proxies",mediaId.ToString("D"),$"{version}-{resolution}{(type==MediaFileType.Audio?".m4a":".mp4")}");private string StorageRoot()=>Path.GetFullPath(Environment.ExpandEnvironmentVariables(options.StorageRoot));
  /// <summary>
  /// The proxy checksum is null when the proxy failed or is absent.
  /// </summary>
  private static MediaCommitConfirmation Confirmation(BeginMediaUploadRequest request)=>new(request.MediaId,request.ProcessingVersion,request.SourceChecksum,request.ThumbnailChecksum,request.Proxy?.Checksum);
  /// <summary>
  /// Stored JSON that reads as null never matches. The proxy is compared with == on the stored and
  /// new values.
  /// </summary>
  private static bool Matches(FileTransferRecord transfer,BeginMediaUploadRequest request){var old=JsonSerializer.Deserialize<BeginMediaUploadRequest>(transfer.RequestJson,Json);return old!=null&&old.SourceChecksum==request.SourceChecksum&&old.SharedFolderId==request.SharedFolderId&&old.Proxy==request.Proxy;}
  /// <summary>
  /// File types other than image and audio map to Video, and proxy states other than the three
  /// listed map to Failed.
  /// </summary>
  private static MediaType ToDataType(MediaFileType type)=>type switch{MediaFileType.Image=>MediaType.Image,MediaFileType.Audio=>MediaType.Audio,_=>MediaType.Video};private static MediaProcessState ToDataState(ProxyState state)=>state switch{ProxyState.Pending=>MediaProcessState.Pending,ProxyState.Processing=>MediaProcessState.Processing,ProxyState.Ready=>MediaProcessState.Ready,_=>MediaProcessState.Failed};
  /// <summary>
  /// Limits: version at least 1, a relative path that is not rooted and at most 1024 characters, a
  /// file name at most 260, a thumbnail from 1 byte to 20 MiB, and 64-character checksums. The
  /// metadata file size must equal the source size.
  /// </summary>
  private static void Validate(BeginMediaUploadRequest request){if(request.MediaId==Guid.Empty||request.SharedFolderId==Guid.Empty||request.ProcessingVersion<1||string.IsNullOrWhiteSpace(request.RelativePath)||Path.IsPathRooted(request.RelativePath)||request.RelativePath.Length>1024||string.IsNullOrWhiteSpace(request.FileName)||request.FileName.Length>260||request.SourceFileSize<0||request.Metadata.FileSizeBytes!=request.SourceFileSize||request.ThumbnailLength<=0||request.ThumbnailLength>20*1024*1024||request.SourceChecksum.Length!=64||request.ThumbnailChecksum.Length!=64||!ValidProxy(request))throw new InvalidOperationException("Media upload data is invalid.");}
  /// <summary>
  /// Images must have no proxy. Other media must have a Ready or Failed proxy with a valid
  /// resolution. Ready needs a length from 1 byte to 500 GiB, a 64-character checksum and no error.
  /// Failed needs no length, no checksum and a non-blank error of at most 1000 characters.
  /// </summary>
  private static bool ValidProxy(BeginMediaUploadRequest request)
  {if(request.MediaType==MediaFileType.Image)return request.Proxy==null;var proxy=request.Proxy;if(proxy==null||!Nexus.Contracts.SharedFolders.ProxyResolutions.IsValid(proxy.Resolution)||proxy.State is not(ProxyState.Ready or ProxyState.Failed))return false;return proxy.State==ProxyState.Ready?proxy.Length is>0 and<=500L*1024*1024*1024&&proxy.Checksum?.Length==64&&string.IsNullOrWhiteSpace(proxy.Error):proxy.Length==null&&proxy.Checksum==null&&!string.IsNullOrWhiteSpace(proxy.Error)&&proxy.Error!.Length<=1000;
  }
  /// <summary>
  /// Missing paths are ignored. Directories are deleted recursively.
  /// </summary>
  private static void Delete(string? path){if(path!=null&&File.Exists(path))File.Delete(path);}private static void DeleteDirectory(string path){if(Directory.Exists(path))Directory.Delete(path,true);}
  /// <summary>
  /// Moving hands the file straight to AtomicFile. Copying first writes a ".incoming" sibling,
  /// which is then moved, so the destination name is reached only through AtomicFile.Move and never
  /// by a partial copy.
  /// </summary>
  private static void Place(string source,string destination,bool preserveSource)
  {if(!preserveSource){AtomicFile.Move(source,destination);return;}var incoming=destination+".incoming";Directory.CreateDirectory(Path.GetDirectoryName(destination)!);File.Copy(source,incoming,true);AtomicFile.Move(incoming,destination);}
}
