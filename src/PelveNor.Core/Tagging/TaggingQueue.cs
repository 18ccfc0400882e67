using System.Threading.Channels;
using Microsoft.EntityFrameworkCore;
using PelveNor.Core.Data;
using PelveNor.Core.Models;

namespace PelveNor.Core.Tagging;

/// <summary>
/// Unbounded queue that processes newly imported assets through the tagging
/// pipeline, a few at a time on background threads.
/// A single consumer task reads from a Channel&lt;int&gt; and runs tag-suggestion
/// + DB writes for each asset without blocking the UI or import pipeline.
/// </summary>
public sealed class TaggingQueue : IDisposable
{
    /// <summary>
    /// Carries asset ids only. Each worker reloads the asset from a fresh DbContext.
    /// </summary>
    private readonly Channel<int>              _channel;
    private readonly IAutoTaggerService        _autoTagger;
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly ClipTaggerService         _clipTagger;
    private readonly TaggingLogger             _logger;
    private          CancellationTokenSource?  _cts;
    private          Task?                     _consumerTask;
    /// <summary>
    /// Both counters are reset to zero when the queue fully drains, so progress is per drain cycle,
    /// not lifetime.
    /// </summary>
    private          int                       _totalEnqueued;
    private          int                       _processedCount;
    private readonly ExemplarTagger?           _exemplarTagger;

    /// <summary>
    /// The pending-row writes, chained in enqueue order. RemovePendingAsync waits for them, so a
    /// row cannot be written after its asset was already tagged and then resume at every start.
    /// </summary>
    private          Task                      _persistTail = Task.CompletedTask;
    private readonly object                    _persistLock = new();

    private bool _disposed;

    /// <summary>Number of assets waiting in the queue.</summary>
    public int QueueDepth => _channel.Reader.Count;

    /// <summary>Whether the consumer is currently processing an asset.</summary>
    public bool IsProcessing { get; private set; }

    /// <summary>Total number of assets that were enqueued since the last full drain.</summary>
    public int TotalEnqueued => _totalEnqueued;

    /// <summary>Number of assets processed so far in the current drain cycle.</summary>
    public int ProcessedCount => _processedCount;

    /// <summary>Fires after an asset's tags have been updated so the UI can refresh.</summary>
    public event Action<int>? TagsUpdated;

    /// <summary>Fires with (processedCount, totalEnqueued, isActive) on progress changes.</summary>
    public event Action<int, int, bool>? ProgressChanged;

    public TaggingQueue(IAutoTaggerService autoTagger, IDbContextFactory<AppDbContext> dbFactory, ClipTaggerService clipTagger, TaggingLogger logger, ExemplarTagger? exemplarTagger = null)
    {
        _autoTagger = autoTagger;
        _dbFactory  = dbFactory;
        _clipTagger = clipTagger;
        _logger     = logger;
        _exemplarTagger = exemplarTagger;
        // CreateUnbounded means TryWrite fails only after Stop has completed the writer. The same
        // id can be queued twice, in which case it is processed twice.
        _channel    = Channel.CreateUnbounded<int>(new UnboundedChannelOptions { SingleReader = false });
    }

    /// <summary>Enqueue a single asset for background tagging.</summary>
    public void EnqueueAsset(int assetId) => EnqueueMany(new[] { assetId });

    /// <summary>Enqueue multiple assets at once.</summary>
    public void EnqueueMany(IEnumerable<int> assetIds)
    {
        // Materialised once because the ids are iterated here and again later on a background
        // thread by PersistPendingAsync.
        var ids     = assetIds as IReadOnlyCollection<int> ?? assetIds.ToList();
        var written = 0;
        // Persist to pending_taggings so a restart can resume work that was enqueued but never
        // processed. The write is queued before any id reaches a worker, which removes the row
        // once tagging finishes; an id refused after Stop keeps its row and resumes next start.
        lock (_persistLock)
            _persistTail = _persistTail.ContinueWith(_ => PersistPendingAsync(ids), TaskScheduler.Default).Unwrap();
        foreach (var id in ids)
            if (_channel.Writer.TryWrite(id))
                written++;

        // Only ids actually written count toward the total, so writes refused after Stop do not
        // inflate progress.
        Interlocked.Add(ref _totalEnqueued, written);
        if (written > 0)
        {
            ProgressChanged?.Invoke(_processedCount, _totalEnqueued, true);
        }
    }

    /// <summary>
    /// Inserts only ids that have no pending row yet, so re-enqueueing an asset adds no duplicate
    /// rows. A failure is logged and dropped, and the asset is still tagged in this session but
    /// will not resume after a restart.
    /// </summary>
    private async Task PersistPendingAsync(IReadOnlyCollection<int> ids)
    {
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var existing = new HashSet<int>(await db.PendingTaggings
                .Where(p => ids.Contains(p.AssetId))
                .Select(p => p.AssetId)
                .ToListAsync());
            foreach (var id in ids)
            {
                if (!existing.Contains(id))
                    db.PendingTaggings.Add(new PendingTagging { AssetId = id });
            }
            await db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogMessage($"[Queue] pending-persist failed (non-fatal): {ex.Message}");
        }
    }

    /// <summary>
    /// Only marks the row for deletion. The caller's SaveChangesAsync commits it together with the
    /// tag changes, so a crash before then leaves the asset pending.
    /// </summary>
    private async Task RemovePendingAsync(int assetId, AppDbContext db, CancellationToken ct)
    {
        Task persisted;
        lock (_persistLock) persisted = _persistTail;
        await persisted;
        var row = await db.PendingTaggings.FirstOrDefaultAsync(p => p.AssetId == assetId, ct);
        if (row != null) db.PendingTaggings.Remove(row);
    }

    /// <summary>Start the consumer. Safe to call once at app startup.</summary>
    public void Start()
    {
        // Repeat calls are ignored. After Stop the channel writer is completed, so the queue
        // cannot be restarted.
        if (_consumerTask != null) return;
        _cts          = new CancellationTokenSource();
        _consumerTask = Task.Run(() => ConsumeAsync(_cts.Token));
        // Rows written from now on belong to ids this session already put in the channel, so the
        // resume below leaves them out instead of tagging those assets twice.
        var startedAt = DateTime.UtcNow;

        // Resume any work left over from a previous session (restart-interrupted tagging).
        // Fire-and-forget: failures are logged and otherwise ignored.
        _ = Task.Run(async () =>
        {
            try
            {
                await using var db = await _dbFactory.CreateDbContextAsync();
                // Resumed in original enqueue order. These ids already have pending rows, so they
                // are not persisted again.
                var pending = await db.PendingTaggings.Where(p => p.EnqueuedAt < startedAt)
                    .OrderBy(p => p.EnqueuedAt).Select(p => p.AssetId).ToListAsync();
                if (pending.Count == 0) return;
                _logger.LogMessage($"[Queue] resuming {pending.Count} assets from previous session");
                var written = 0;
                foreach (var id in pending)
                    if (_channel.Writer.TryWrite(id)) written++;
                Interlocked.Add(ref _totalEnqueued, written);
                if (written > 0) ProgressChanged?.Invoke(_processedCount, _totalEnqueued, true);
            }
            catch (Exception ex) { _logger.LogMessage($"[Queue] resume failed (non-fatal): {ex.Message}"); }
        });
    }

    /// <summary>Stop the consumer gracefully.</summary>
    public void Stop()
    {
        // The cancel may run after Dispose has released the token source, which is why
        // ObjectDisposedException is ignored.
        try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
        _channel.Writer.TryComplete();
    }

    // ── Consumer ─────────────────────────────────────────────────────────

    private async Task ConsumeAsync(CancellationToken ct)
    {
        // Half the cores, capped at 4 and at least 1. For example, 16 cores gives 4 workers and 2
        // cores gives 1.
        var concurrency = Math.Max(1, Math.Min(Environment.ProcessorCount / 2, 4));
        var semaphore = new SemaphoreSlim(concurrency);

        try
        {
            var activeTasks = new List<Task>();

            await foreach (var assetId in _channel.Reader.ReadAllAsync(ct))
            {
                // Throttles reading, so at most `concurrency` assets are in flight while the rest
                // wait in the channel.
                await semaphore.WaitAsync(ct);
                IsProcessing = true;

                var task = Task.Run(async () =>
                {
                    try
                    {
                        await ProcessAssetAsync(assetId, ct);
                    }
                    catch (OperationCanceledException)
                    {
                        throw; // propagate cancellation so the channel stops cleanly
                    }
                    catch
                    {
                        // Swallow per-asset errors.
                    }
                    finally
                    {
                        // Released before the activity check, so CurrentCount already counts this
                        // worker as finished.
                        semaphore.Release();
                        Interlocked.Increment(ref _processedCount);
                        // A new id written between this check and the counter reset can leave the
                        // total lower than the number of items actually processed.
                        var stillActive = _channel.Reader.Count > 0 ||
                                          semaphore.CurrentCount < concurrency;
                        IsProcessing = stillActive;
                        ProgressChanged?.Invoke(_processedCount, _totalEnqueued, stillActive);

                        // The queue is idle, so counters reset for the next batch and the CLIP
                        // model is unloaded to free its memory.
                        if (!stillActive)
                        {
                            Interlocked.Exchange(ref _totalEnqueued, 0);
                            Interlocked.Exchange(ref _processedCount, 0);
                            _clipTagger.Unload();
                            _exemplarTagger?.Invalidate();
                        }
                    }
                }, ct);

                activeTasks.Add(task);

                // Completed tasks are pruned now and then to keep the list bounded during long
                // runs.
                if (activeTasks.Count >= concurrency * 2)
                {
                    activeTasks.RemoveAll(t => t.IsCompleted);
                }
            }

            // Reached only after Stop completes the writer. Cancellation instead exits through the
            // catch without waiting.
            await Task.WhenAll(activeTasks);
        }
        catch (OperationCanceledException) { /* normal shutdown */ }
        finally
        {
            IsProcessing = false;
            ProgressChanged?.Invoke(0, 0, false);
        }
    }

    /// <summary>
    /// Generate tag suggestions for one asset, persist them, and notify the UI.
    /// </summary>
    private async Task ProcessAssetAsync(int assetId, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        var asset = await db.Assets
            .Include(a => a.AssetTags)
            // The Tag is read by the manual-Type-tag skip rule and the manual-tag guard below.
            .ThenInclude(at => at.Tag)
            .FirstOrDefaultAsync(a => a.Id == assetId, ct);

        // A deleted asset still has its pending row cleared, so it is not resumed forever.
        if (asset == null)
        {
            _logger.LogQueueSkip(assetId, "asset not found in DB");
            await RemovePendingAsync(assetId, db, ct);
            await db.SaveChangesAsync(ct);
            return;
        }

        // ── Skip conditions ──────────────────────────────────────────
        // Skip only if user has already confirmed enough Type tags to trust the manual work.
        var manualTypeTagCount = asset.AssetTags
            .Count(at => at.Source == TagSource.Manual && at.Tag is { Category: TagCategory.Type });

        // Three or more manual Type tags means the user's tagging is trusted and auto-tagging is
        // skipped.
        if (manualTypeTagCount >= 3)
        {
            _logger.LogQueueSkip(assetId, $"has {manualTypeTagCount} confirmed manual Type tags");
            await RemovePendingAsync(assetId, db, ct);
            await db.SaveChangesAsync(ct);
            return;
        }

        // ── Run tagger ───────────────────────────────────────────────
        var suggestions = await _autoTagger.SuggestTagsAsync(asset);
        // Clears the pending row so an asset that yields no suggestions is not retried after a
        // restart.
        if (suggestions.Count == 0)
        {
            await RemovePendingAsync(assetId, db, ct);
            await db.SaveChangesAsync(ct);
            _logger.LogQueueSkip(assetId, "no tag suggestions, color stats saved");
            return;
        }

        // ── Persist blend-mode hint ──────────────────────────────────
        BlendMode? bestBlendMode = null;
        // Only a hint strictly more confident wins, so on ties the earliest suggestion is kept.
        float bestBlendConfidence = 0f;

        // ── Persist suggested tags ───────────────────────────────────
        foreach (var suggestion in suggestions)
        {
            // Track best blend-mode hint
            if (suggestion.SuggestedBlendMode.HasValue &&
                suggestion.Confidence > bestBlendConfidence)
            {
                bestBlendConfidence = suggestion.Confidence;
                bestBlendMode       = suggestion.SuggestedBlendMode;
            }

            // Never overwrite manual tags — skip if the user already tagged this.
            if (suggestion.Category == TagCategory.BlendMode) continue;
            var hasManualTag = asset.AssetTags.Any(
                at => at.Source == TagSource.Manual &&
                      at.Tag?.Name.Equals(suggestion.TagName, StringComparison.OrdinalIgnoreCase) == true);
            if (hasManualTag) continue;

            // Find or create the Tag entity
            var tag = await db.Tags.FirstOrDefaultAsync(t => t.Name == suggestion.TagName, ct);
            if (tag == null)
            {
                tag = new Tag
                {
                    Name     = suggestion.TagName,
                    Category = suggestion.Category,
                    Color    = TagColorMap.GetColor(suggestion.TagName, suggestion.Category),
                };
                db.Tags.Add(tag);
                // Saved immediately because the AssetTag below needs the generated Tag.Id.
                try
                {
                    await db.SaveChangesAsync(ct); // need ID before AssetTag
                }
                catch (DbUpdateException)
                {
                    // Another worker saved the same new tag first (Name is unique): use its row.
                    db.Entry(tag).State = EntityState.Detached;
                    tag = await db.Tags.FirstAsync(t => t.Name == suggestion.TagName, ct);
                }
            }

            // Check for existing AssetTag
            var existingAt = await db.AssetTags
                .FirstOrDefaultAsync(at => at.AssetId == assetId && at.TagId == tag.Id, ct);

            if (existingAt != null)
            {
                // Don't downgrade a manual tag
                if (existingAt.Source != TagSource.Manual &&
                    suggestion.Confidence > existingAt.Confidence)
                {
                    existingAt.Confidence = suggestion.Confidence;
                    existingAt.Source     = suggestion.Source;
                    // Keep existing user confirmation
                }
            }
            else
            {
                db.AssetTags.Add(new AssetTag
                {
                    AssetId              = assetId,
                    TagId                = tag.Id,
                    Source               = suggestion.Source,
                    Confidence           = suggestion.Confidence,
                    IsConfirmedByUser    = false,
                });
            }
        }

        // ── Apply best blend-mode hint to asset ──────────────────────
        if (bestBlendMode.HasValue && bestBlendConfidence >= 0.85f &&
            asset.SuggestedBlendMode == BlendMode.Normal) // only if user hasn't set one
        {
            asset.SuggestedBlendMode = bestBlendMode.Value;
        }

        // Pending removal and all tag writes commit in one SaveChanges, so a failure leaves the
        // asset to be retried.
        await RemovePendingAsync(assetId, db, ct);
        await db.SaveChangesAsync(ct);

        _logger.LogFinalResult(suggestions, bestBlendMode);

        // Tell the UI to refresh tag display for this asset
        TagsUpdated?.Invoke(assetId);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
        _cts?.Dispose();
        _cts = null;
    }
}
