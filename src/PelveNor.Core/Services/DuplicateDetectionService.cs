/*
 * Finds groups of duplicate or near-duplicate pictures among assets that are not video frames. It
 * first computes any missing perceptual hashes in parallel, reports progress and saves them. It
 * then groups identical hashes, adds near copies to those groups, and clusters what is left by
 * Hamming distance. A shared set of used ids keeps each asset in at most one group.
 */
using Microsoft.EntityFrameworkCore;
using PelveNor.Core.Data;
using PelveNor.Core.Models;

namespace PelveNor.Core.Services;

public sealed class DuplicateDetectionService : IDuplicateDetectionService
{
    /// <summary>
    /// Hashes this many differing bits apart or fewer count as similar; raising it merges more
    /// pictures into each group.
    /// </summary>
    private const int SimilarityThreshold = 10;

    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IPerceptualHashService _hashService;

    public DuplicateDetectionService(
        IDbContextFactory<AppDbContext> dbFactory,
        IPerceptualHashService hashService)
    {
        _dbFactory = dbFactory;
        _hashService = hashService;
    }

    public async Task<List<DuplicateGroup>> FindDuplicatesAsync(
        IProgress<(int current, int total)>? progress = null,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Video frames are left out: neighbouring frames look alike by nature, and they form a
        // sealed group the library won't regroup, so deleting a "copy" would leave it short.
        var assets = await db.Assets.Where(a => a.SourceMovPath == null).OrderBy(a => a.Id).ToListAsync(ct);
        int total = assets.Count;
        var unhashed = assets.Where(a => a.PerceptualHash is null).ToList();
        // Progress starts from the assets already hashed: with 100 assets and 30 unhashed, reports
        // run from 71 to 100.
        int scanned = total - unhashed.Count;

        // Clamped to between 1 and 8 concurrent hash computations, whatever the processor count.
        int degree = Math.Max(1, Math.Min(Environment.ProcessorCount, 8));
        await Parallel.ForEachAsync(unhashed,
            new ParallelOptions { MaxDegreeOfParallelism = degree, CancellationToken = ct },
            async (asset, token) =>
            {
                var hash = await _hashService.ComputeHashAsync(asset.FilePath, token);
                // A null hash leaves the asset unhashed, so it stays out of every group and is
                // tried again on the next run.
                if (hash is not null) asset.PerceptualHash = hash.Value;
                // The workers run concurrently, so the shared counter is incremented atomically.
                int done = Interlocked.Increment(ref scanned);
                progress?.Report((done, total));
            });

        // Saving writes the hashes set on the tracked entities, so later runs skip them.
        if (unhashed.Count > 0) await db.SaveChangesAsync(ct);

        var result = new List<DuplicateGroup>();
        var used = new HashSet<int>();

        var hashed = assets.Where(a => a.PerceptualHash is not null).ToList();

        foreach (var sameHash in hashed.GroupBy(a => a.PerceptualHash!.Value).Where(g => g.Count() > 1))
        {
            var members = sameHash.Select(a => ToDuplicateAsset(a)).ToList();
            result.Add(new DuplicateGroup(members, DuplicateReason.ExactHash));
            foreach (var a in sameHash) used.Add(a.Id);
        }

        // A near copy of an exact group's picture (a resize, a re-save) would find no partner in
        // the pass below, since the identical members are already used, so it joins that group
        // here. The group then holds more than identical hashes, and the dialog would call it an
        // exact match, so its reason becomes SimilarContent.
        for (int g = 0; g < result.Count; g++)
        {
            // Every member of an exact group shares this hash, so the first one stands for the
            // group.
            ulong groupHash = result[g].Assets[0].PerceptualHash!.Value;
            var near = hashed
                .Where(a => !used.Contains(a.Id) &&
                            _hashService.HammingDistance(groupHash, a.PerceptualHash!.Value) <= SimilarityThreshold)
                .ToList();
            if (near.Count == 0) continue;
            result[g].Assets.AddRange(near.Select(ToDuplicateAsset));
            result[g] = result[g] with { Reason = DuplicateReason.SimilarContent };
            foreach (var a in near) used.Add(a.Id);
        }

        var remaining = hashed
            .Where(a => !used.Contains(a.Id))
            .OrderBy(a => a.PerceptualHash)
            .ToList();

        for (int i = 0; i < remaining.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            if (used.Contains(remaining[i].Id)) continue;

            // Clustering is greedy and anchored on remaining[i]: members only need to be within
            // the threshold of the anchor. If A–B is 6 and A–C is 8, both B and C join even when
            // B–C is 14. Once marked used, an asset cannot start or join a later cluster.
            var cluster = new List<Asset> { remaining[i] };
            for (int j = i + 1; j < remaining.Count; j++)
            {
                if (used.Contains(remaining[j].Id)) continue;
                if (_hashService.HammingDistance(
                        remaining[i].PerceptualHash!.Value,
                        remaining[j].PerceptualHash!.Value) <= SimilarityThreshold)
                    cluster.Add(remaining[j]);
            }

            if (cluster.Count > 1)
            {
                result.Add(new DuplicateGroup(
                    cluster.Select(ToDuplicateAsset).ToList(),
                    DuplicateReason.SimilarContent));
                foreach (var a in cluster) used.Add(a.Id);
            }
        }

        return result;
    }

    private static DuplicateAsset ToDuplicateAsset(Asset a)
    {
        long size = 0;
        // A missing or unreadable file reports a size of 0 rather than failing the whole scan.
        try { size = new FileInfo(a.FilePath).Length; } catch { }
        return new DuplicateAsset(a.Id, a.FilePath, a.FileName, a.ThumbnailPath,
            a.Width, a.Height, size, a.DateAdded, a.PerceptualHash);
    }
}
