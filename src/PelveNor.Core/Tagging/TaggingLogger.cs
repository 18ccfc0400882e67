/*
 * Writes a plain-text trace of the tagging pipeline to a new timestamped file under the user's
 * application-data folder, one file per logger. When logging is disabled, or opening the file
 * failed, every method returns at once and writes nothing. Each write method holds one shared
 * lock, so the lines of a single call stay together while parallel queue workers log, though calls
 * for different assets can interleave.
 */
namespace PelveNor.Core.Tagging;

/// <summary>
/// Optional diagnostic logger for the tagging pipeline.
/// Writes to %APPDATA%\PelveNor\logs\tagging_YYYY-MM-DD_HH-mm-ss.log.
/// </summary>
public sealed class TaggingLogger : IDisposable
{
    /// <summary>
    /// Null means logging is off. Only the constructor sets it, so IsEnabled stays fixed for the
    /// object's lifetime.
    /// </summary>
    private readonly StreamWriter? _writer;

    public bool IsEnabled => _writer != null;

    private readonly object _lock = new();

    public TaggingLogger(bool enabled)
    {
        if (!enabled) return;

        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PelveNor", "logs");
            Directory.CreateDirectory(dir);

            var path = Path.Combine(dir, $"tagging_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.log");
            // append: false replaces any file of the same name. AutoFlush sends every line to disk
            // at once, so the log holds everything up to the last call even if Dispose never runs.
            _writer = new StreamWriter(path, append: false) { AutoFlush = true };
            _writer.WriteLine($"=== PelveNor Tagging Log — {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===");
            _writer.WriteLine();
        }
        catch
        {
            // Failures while creating the folder, opening the file or writing the header end here
            // and leave logging off instead of throwing to the caller.
            _writer = null;
        }
    }

    /// <summary>Log the start of processing an asset.</summary>
    public void LogAssetStart(int assetId, string fileName, string filePath)
    {
        // Checking before taking the lock means a disabled logger costs one null test per call.
        if (_writer == null) return;
        lock (_lock)
        {
            _writer.WriteLine($"--- Asset #{assetId}: {fileName} ---");
            _writer.WriteLine($"    Path: {filePath}");
        }
    }

    /// <summary>Log results from a detection layer.</summary>
    public void LogLayerResult(string layerName, List<TagSuggestion> results)
    {
        if (_writer == null) return;
        lock (_lock)
        {
            // results must not be null; the count and every entry are written under one lock as a
            // single block.
            _writer.WriteLine($"  [{layerName}] {results.Count} suggestion(s):");
            foreach (var r in results)
            {
                // The blend field appears only when a hint exists, so a line reads like "- Smoke
                // (Type, …, conf=0.90 blend=Screen)".
                var blend = r.SuggestedBlendMode.HasValue ? $" blend={r.SuggestedBlendMode}" : "";
                _writer.WriteLine($"    - {r.TagName} ({r.Category}, {r.Source}, conf={r.Confidence:F2}{blend})");
            }
        }
    }

    /// <summary>Log a layer that was skipped.</summary>
    public void LogLayerSkipped(string layerName, string reason)
    {
        if (_writer == null) return;
        lock (_lock)
        {
            _writer.WriteLine($"  [{layerName}] SKIPPED: {reason}");
        }
    }

    /// <summary>Log a layer error.</summary>
    public void LogLayerError(string layerName, Exception ex)
    {
        if (_writer == null) return;
        lock (_lock)
        {
            // Only the message is kept; the stack trace and inner exceptions are not written.
            _writer.WriteLine($"  [{layerName}] ERROR: {ex.Message}");
        }
    }

    /// <summary>Log CLIP decision context.</summary>
    public void LogClipDecision(int typeTagCount, bool hasBlendHint, bool clipNeeded, bool licensed, bool modelAvailable)
    {
        if (_writer == null) return;
        lock (_lock)
        {
            _writer.WriteLine($"  [CLIP decision] typeTags={typeTagCount}, blendHint={hasBlendHint}, " +
                              $"needed={clipNeeded}, licensed={licensed}, modelAvailable={modelAvailable}");
        }
    }

    /// <summary>Log the final set of tags applied to an asset.</summary>
    public void LogFinalResult(List<TagSuggestion> results, Models.BlendMode? bestBlend)
    {
        if (_writer == null) return;
        lock (_lock)
        {
            _writer.WriteLine($"  [Final] {results.Count} tag(s), bestBlend={bestBlend}:");
            foreach (var r in results)
            {
                _writer.WriteLine($"    * {r.TagName} ({r.Category}, conf={r.Confidence:F2})");
            }

            // The blank line closes this asset's block in the file.
            _writer.WriteLine();
        }
    }

    /// <summary>Log when asset is skipped due to queue conditions.</summary>
    public void LogQueueSkip(int assetId, string reason)
    {
        if (_writer == null) return;
        lock (_lock)
        {
            _writer.WriteLine($"--- Asset #{assetId}: SKIPPED — {reason}");
            _writer.WriteLine();
        }
    }

    /// <summary>Log a general message.</summary>
    public void LogMessage(string message)
    {
        if (_writer == null) return;
        lock (_lock)
        {
            _writer.WriteLine(message);
        }
    }

    public void Dispose()
    {
        _writer?.Dispose();
    }
}
