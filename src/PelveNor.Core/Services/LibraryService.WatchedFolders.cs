/*
 * Counts the library assets that belong to each watched folder and imports movie files as frame
 * assets. The count matches an asset by its own file path or by the path of the movie its frames
 * came from. The import goes file by file through the movie importer and reports each resulting
 * asset to the progress callback.
 */
using Microsoft.EntityFrameworkCore;
using PelveNor.Core.Data;
using PelveNor.Core.Models;

namespace PelveNor.Core.Services;

/// <summary>
/// EF Core を直接叩く Repository 実装。
/// 各メソッドで短命な DbContext を生成して、コンカレント呼び出し（UI / Watcher / Scanner）を
/// 安全にさばく（同じ SqliteConnection を共有しない）。
/// </summary>
public partial class LibraryService : ILibraryService
{
    /// <summary>監視フォルダごとの配下アセット件数を取得。</summary>
    public async Task<Dictionary<int, int>> GetWatchedFolderAssetCountsAsync()
    {
        await using var db = _dbFactory.CreateDbContext();
        // Only Id and Path are loaded, and then one count query runs per folder on the same
        // context, so two folders cost three queries.
        var paths = await db.WatchedFolders.Select(wf => new { wf.Id, wf.Path }).ToListAsync();
        var dict = new Dictionary<int, int>(paths.Count);
        foreach (var p in paths)
        {
            var prefix = FolderPrefix(p.Path);
            // 動画のフレームはアプリのデータフォルダにあるため、元動画のパスで数える。
            dict[p.Id] = await db.Assets.CountAsync(a => a.FilePath.StartsWith(prefix)
                || (a.SourceMovPath != null && a.SourceMovPath.StartsWith(prefix)));
        }
        return dict;
    }

    /// <summary>MOV ファイルをフレーム単位で取り込み、取り込んだアセット数を返す。ffmpeg が無い場合はスキップを通知する。</summary>
    private async Task<int> ImportMovFilesAsync(
        List<string> movFiles,
        int movFrameCap,
        IProgress<Asset>? progress,
        Action<string>? onMovSkippedNoFfmpeg,
        CancellationToken ct)
    {
        // With no movie importer configured, nothing is imported, the skip callback is not called,
        // and the result is 0.
        if (_movImport == null) return 0;

        var imported = 0;
        foreach (var file in movFiles)
        {
            // Cancellation between files stops the loop and returns the partial count instead of
            // throwing.
            if (ct.IsCancellationRequested) break;

            // Availability is checked for each file, so three files without ffmpeg give three skip
            // callbacks and a result of 0.
            if (!_movImport.IsFfmpegAvailable)
            {
                onMovSkippedNoFfmpeg?.Invoke(file);
                continue;
            }

            try
            {
                var r = await _movImport.ImportMovAsync(file, movFrameCap, null, ct);
                // A failed result, or one without a value, adds nothing and reports nothing.
                if (r.IsSuccess && r.Value != null)
                {
                    var assets = r.Value.Assets;
                    imported += assets.Count;
                    foreach (var asset in assets)
                    {
                        progress?.Report(asset);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the caller sees it; every other exception is
                // swallowed below.
                throw;
            }
            catch
            {
                // 個別ファイルの失敗は無視して次へ
            }
        }
        return imported;
    }
}
