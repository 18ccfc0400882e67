namespace PelveNor.Core.Tagging;

/// <summary>One selectable CLIP variant.</summary>
public sealed record ClipModelInfo(string Id, string DisplayName, string HfRepo, string ApproxSize);

/// <summary>
/// Model files live under ApplicationData/PelveNor/models/clip/&lt;model id&gt;. Changing the
/// id from the provider switches paths but never moves files.
/// </summary>
public sealed class ClipModelManager
{
    public const string DefaultModelId = "vit-b-32";

    public static readonly ClipModelInfo[] Catalog =
    [
        new("vit-b-32", "ViT-B/32 (fast)", "Xenova/clip-vit-base-patch32", "~350 MB"),
        new("vit-b-16", "ViT-B/16 (accurate)", "Xenova/clip-vit-base-patch16", "~350 MB"),
    ];

    private readonly Func<string?>? _modelIdProvider;
    public ClipModelManager(Func<string?>? modelIdProvider = null, string? modelsRoot = null)
    {
        _modelIdProvider = modelIdProvider;
        // The app never passes a root; tests point it at a temp folder instead of ApplicationData.
        ClipRootDir = modelsRoot ?? DefaultClipRootDir;
        // Runs on every construction. It returns early when no flat-layout files remain.
        MigrateLegacyLayout();
    }

    private static readonly string DefaultClipRootDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "PelveNor", "models", "clip");

    private readonly string ClipRootDir;

    /// <summary>The selected model id, falling back to the default if unset/unknown.</summary>
    public string CurrentModelId
    {
        get
        {
            string? id = _modelIdProvider?.Invoke();
            // Empty or unknown ids fall back to the default, so the First call in CurrentModel
            // always finds a match.
            return string.IsNullOrEmpty(id) || !Catalog.Any(m => m.Id == id) ? DefaultModelId : id;
        }
    }

    public ClipModelInfo CurrentModel =>
        Catalog.First(m => m.Id == CurrentModelId);

    private string CurrentModelDir => Path.Combine(ClipRootDir, CurrentModelId);

    public string VisualModelPath => Path.Combine(CurrentModelDir, "visual.onnx");
    public string TextModelPath => Path.Combine(CurrentModelDir, "text.onnx");

    /// <summary>
    /// The tokenizer files the download puts beside the models: vocab.json (token → id) and
    /// merges.txt. A line-per-token vocab.txt placed there by hand is still read when no
    /// vocab.json exists.
    /// </summary>
    public string VocabPath
    {
        get
        {
            string json = Path.Combine(CurrentModelDir, "vocab.json");
            string txt = Path.Combine(CurrentModelDir, "vocab.txt");
            return !File.Exists(json) && File.Exists(txt) ? txt : json;
        }
    }

    public string MergesPath => Path.Combine(CurrentModelDir, "merges.txt");

    /// <summary>Files are laid out per model id; one-time migration from the old flat layout.</summary>
    private void MigrateLegacyLayout()
    {
        try
        {
            string legacyVisual = Path.Combine(ClipRootDir, "visual.onnx");
            string legacyText = Path.Combine(ClipRootDir, "text.onnx");
            if (!File.Exists(legacyVisual) && !File.Exists(legacyText)) return;

            // Legacy files always go to the default model's folder, whichever model is selected.
            string dir = Path.Combine(ClipRootDir, DefaultModelId);
            Directory.CreateDirectory(dir);
            foreach (var legacy in new[] { legacyVisual, legacyText })
            {
                if (!File.Exists(legacy)) continue;
                string dest = Path.Combine(dir, Path.GetFileName(legacy));
                // When both copies exist, the per-model file wins and the flat one is removed.
                if (!File.Exists(dest)) File.Move(legacy, dest);
                else File.Delete(legacy);
            }

            // Carry over any .txt files from the old layout.
            foreach (var txt in Directory.EnumerateFiles(ClipRootDir, "*.txt"))
            {
                string dest = Path.Combine(dir, Path.GetFileName(txt));
                // An existing destination .txt is never overwritten, and the old one stays in the
                // root.
                if (!File.Exists(dest)) File.Move(txt, dest);
            }
        }
        catch
        {
            // Migration is best-effort.
        }
    }

    /// <summary>
    /// The tokenizer files count too: without them the text features would come from hashed
    /// words instead of the model's vocabulary, and a download fetches only what is missing.
    /// </summary>
    public bool ModelsExist => File.Exists(VisualModelPath) && File.Exists(TextModelPath) &&
                               File.Exists(VocabPath) && File.Exists(MergesPath);

    public event Action<string, double>? DownloadProgress;
    public string? LastError { get; private set; }

    public async Task<bool> DownloadModelsAsync(CancellationToken ct = default)
    {
        LastError = null;

        try
        {
            Directory.CreateDirectory(CurrentModelDir);

            // ONNX exports of CLIP hosted on HuggingFace.
            string repo = CurrentModel.HfRepo;
            var downloads = new[]
            {
                ($"https://huggingface.co/{repo}/resolve/main/onnx/vision_model.onnx?download=true", VisualModelPath),
                ($"https://huggingface.co/{repo}/resolve/main/onnx/text_model.onnx?download=true", TextModelPath),
                // The tokenizer the text model was exported with; ClipTokenizer reads both.
                ($"https://huggingface.co/{repo}/resolve/main/vocab.json?download=true", VocabPath),
                ($"https://huggingface.co/{repo}/resolve/main/merges.txt?download=true", MergesPath),
            };

            using var handler = new HttpClientHandler { AllowAutoRedirect = true, MaxAutomaticRedirections = 5 };
            using var client = new HttpClient(handler);
            client.Timeout = TimeSpan.FromMinutes(10);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("PelveNor/1.0");

            foreach (var (url, path) in downloads)
            {
                // Only missing files are fetched, so a half-finished set of four downloads just the
                // absent ones. Existing files are not checked.
                if (File.Exists(path)) continue;

                string fileName = Path.GetFileName(path);
                // Data goes to .tmp first and moves only after a complete read. An interrupted
                // download never leaves a file at the final path for ModelsExist to accept.
                // File.Create truncates a leftover .tmp on retry.
                string tempPath = path + ".tmp";

                DownloadProgress?.Invoke(fileName, 0);

                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                response.EnsureSuccessStatusCode();

                // When the length header is absent, only the 0 and 1.0 progress events fire. With
                // a known length, for example 1,000 of 4,000 bytes reports 0.25.
                long totalBytes = response.Content.Headers.ContentLength ?? -1;
                long downloaded = 0;

                using var contentStream = await response.Content.ReadAsStreamAsync(ct);
                using var fileStream = File.Create(tempPath);

                var buffer = new byte[81920];
                int bytesRead;
                while ((bytesRead = await contentStream.ReadAsync(buffer, ct)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                    downloaded += bytesRead;
                    if (totalBytes > 0)
                        DownloadProgress?.Invoke(fileName, (double)downloaded / totalBytes);
                }

                // The stream must be closed before the move. The using disposal would happen only
                // after it.
                fileStream.Close();
                File.Move(tempPath, path, overwrite: true);
                DownloadProgress?.Invoke(fileName, 1.0);
            }

            return true;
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

    /// <summary>
    /// Deletes only the current model's two .onnx files. The folder and the tokenizer files
    /// (vocab.json, merges.txt) remain.
    /// </summary>
    public bool DeleteModels()
    {
        try
        {
            if (File.Exists(VisualModelPath)) File.Delete(VisualModelPath);
            if (File.Exists(TextModelPath)) File.Delete(TextModelPath);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks only that both files exist and are non-empty, not their contents.
    /// </summary>
    public bool VerifyModelIntegrity()
    {
        try
        {
            return File.Exists(VisualModelPath) && new FileInfo(VisualModelPath).Length > 0 &&
                   File.Exists(TextModelPath) && new FileInfo(TextModelPath).Length > 0;
        }
        catch
        {
            return false;
        }
    }
}
