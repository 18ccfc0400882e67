using System.IO;
using System.IO.Compression;
using System.Net.Http;

namespace PelveNor.Core.Services;

/// <summary>
/// Locates and (optionally) downloads FFmpeg + FFprobe binaries used by the
/// video pipeline. Resolution order:
///   <c>cachedDir → PATH</c>, plus an on-demand download into the cache.
/// </summary>
public sealed class FfmpegManager
{
	private static readonly string CacheDir = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
		"PelveNor", "ffmpeg");
	private static readonly string CachedFfmpeg = Path.Combine(CacheDir, "ffmpeg.exe");
	private static readonly string CachedFfprobe = Path.Combine(CacheDir, "ffprobe.exe");
	// Off Windows (e.g. Debian's ffmpeg package) the binaries on PATH carry no .exe suffix.
	private static readonly string ExeSuffix = OperatingSystem.IsWindows() ? ".exe" : "";

	// gyan.dev "essentials" build — zip with ffmpeg.exe + ffprobe.exe inside /bin/.
	private const string EssentialsZipUrl = "https://www.gyan.dev/ffmpeg/builds/ffmpeg-release-essentials.zip";

	// Cached after first lookup.
	private string? _ffmpegPath;
	private string? _ffprobePath;
	private bool _resolved;
	private readonly object _resolveLock = new();

	public string? FfmpegExePath { get { EnsureResolved(); return _ffmpegPath; } }
	public string? FfprobeExePath { get { EnsureResolved(); return _ffprobePath; } }
	public bool IsAvailable => FfmpegExePath != null && FfprobeExePath != null;

	/// <summary>Fires 0.0–1.0 while DownloadAsync is running.</summary>
	public event Action<string, double>? DownloadProgress;

	/// <summary>Last download error, if any.</summary>
	public string? LastError { get; private set; }

	/// <summary>
	/// Force a re-resolve after a download or external install.
	/// Cheap to call.
	/// </summary>
	public void Invalidate()
	{
		lock (_resolveLock)
			_resolved = false;
	}

	private void EnsureResolved()
	{
		lock (_resolveLock)
		{
			if (_resolved) return;

			// Cache directory first — that's where DownloadAsync writes.
			_ffmpegPath = File.Exists(CachedFfmpeg) ? CachedFfmpeg : ResolveFromPath("ffmpeg" + ExeSuffix);
			_ffprobePath = File.Exists(CachedFfprobe) ? CachedFfprobe : ResolveFromPath("ffprobe" + ExeSuffix);

			_resolved = true;
		}
	}

	private static string? ResolveFromPath(string exeName)
	{
		var paths = (Environment.GetEnvironmentVariable("PATH") ?? "")
			.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
		foreach (var p in paths)
		{
			try
			{
				var candidate = Path.Combine(p.Trim(), exeName);
				if (File.Exists(candidate)) return candidate;
			}
			catch { }
		}
		return null;
	}

	/// <summary>
	/// Downloads the gyan.dev "essentials" build (zip with both binaries
	/// nested) and extracts ffmpeg.exe + ffprobe.exe into the local cache.
	/// Overwrites existing files.
	/// </summary>
	public async Task<bool> DownloadAsync(CancellationToken ct = default)
	{
		LastError = null;
		try
		{
			Directory.CreateDirectory(CacheDir);

			var tempZip = Path.Combine(CacheDir, "ffmpeg.zip.tmp");
			using (var handler = new HttpClientHandler { AllowAutoRedirect = true, MaxAutomaticRedirections = 5 })
			using (var client = new HttpClient(handler))
			{
				client.Timeout = TimeSpan.FromMinutes(15);
				client.DefaultRequestHeaders.UserAgent.ParseAdd("PelveNor/1.0");

				// Stream download with progress.
				DownloadProgress?.Invoke("ffmpeg.zip", 0.0);
				using (var resp = await client.GetAsync(EssentialsZipUrl, HttpCompletionOption.ResponseHeadersRead, ct))
				{
					resp.EnsureSuccessStatusCode();
					var total = resp.Content.Headers.ContentLength ?? -1L;
					long got = 0;
					using (var src = await resp.Content.ReadAsStreamAsync(ct))
					using (var dst = File.Create(tempZip))
					{
						var buf = new byte[81920];
						int n;
						while ((n = await src.ReadAsync(buf, ct)) > 0)
						{
							await dst.WriteAsync(buf.AsMemory(0, n), ct);
							got += n;
							if (total > 0) DownloadProgress?.Invoke("ffmpeg.zip", (double)got / total);
						}
					}
				}

				// Extract just the two binaries we need (skip the rest of the
				// gyan.dev essentials build: doc, presets, etc.).
				using (var archive = ZipFile.OpenRead(tempZip))
				{
					ExtractEntryByName(archive, "ffmpeg.exe", CachedFfmpeg);
					ExtractEntryByName(archive, "ffprobe.exe", CachedFfprobe);
				}

				try { File.Delete(tempZip); } catch { }

				Invalidate();
				return File.Exists(CachedFfmpeg) && File.Exists(CachedFfprobe);
			}
		}
		catch (OperationCanceledException)
		{
			LastError = "Cancelled by user.";
			return false;
		}
		catch (Exception ex)
		{
			LastError = ex.Message;
			return false;
		}
	}

	// gyan.dev nests binaries under e.g. `ffmpeg-7.x-essentials_build/bin/ffmpeg.exe`.
	// We search for entries whose file name matches and take the first hit.
	private static void ExtractEntryByName(ZipArchive archive, string exeName, string destPath)
	{
		var entry = archive.Entries
			.FirstOrDefault(e => string.Equals(Path.GetFileName(e.FullName), exeName, StringComparison.OrdinalIgnoreCase));
		if (entry == null)
			throw new InvalidOperationException(
				$"FFmpeg archive missing expected entry '{exeName}' — the upstream zip layout may have changed.");

		using var src = entry.Open();
		using var dst = File.Create(destPath);
		src.CopyTo(dst);
	}

	/// <summary>Deletes the cached binaries (for cache clearing or reset).</summary>
	public bool DeleteCached()
	{
		try
		{
			if (File.Exists(CachedFfmpeg)) File.Delete(CachedFfmpeg);
			if (File.Exists(CachedFfprobe)) File.Delete(CachedFfprobe);
			Invalidate();
			return true;
		}
		catch { return false; }
	}
}
