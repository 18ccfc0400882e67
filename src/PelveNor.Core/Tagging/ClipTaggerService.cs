/*
 * Tags images against a fixed vocabulary of type and mood labels with a pair of ONNX models, one
 * for images and one for text, and also exposes single image or text embeddings. On first use both
 * sessions are loaded and every label prompt is embedded once into a cache. Each image is then
 * embedded, compared with every cached vector by dot product, turned into probabilities by a
 * separate softmax for each category, and filtered into suggestions. The sessions, the caches and
 * the load flag are shared state guarded by one lock; Unload or Invalidate clear the flag, so the
 * next use loads again.
 */
using System.Linq;
using PelveNor.Core.Models;
using PelveNor.Core.Data;
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using SkiaSharp;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace PelveNor.Core.Tagging
{
    public sealed class ClipTaggerService : IDisposable
    {
        private readonly ClipModelManager _modelManager;
        /// <summary>
        /// Optional; every use goes through a null-conditional call, so the service works silently
        /// without a logger.
        /// </summary>
        private readonly TaggingLogger? _logger;

        /// <summary>
        /// Both are null until a load succeeds, and again after a failed load, Unload or Dispose;
        /// every inference path checks them before use.
        /// </summary>
        private InferenceSession? _visualSession;
        private InferenceSession? _textSession;

        /// <summary>
        /// One unit-length vector per label, type labels first and mood labels after. These three
        /// arrays are index-aligned: entry i of each describes the same label, and the similarity
        /// array built in RunInferenceLocked uses the same indices.
        /// </summary>
        private float[][]? _cachedTextFeatures;
        private string[]? _cachedTagNames;
        private TagCategory[]? _cachedCategories;

        /// <summary>
        /// Width and height the image is resized to, and the last two dimensions of the visual
        /// input tensor.
        /// </summary>
        private const int ImageSize = 224;
        /// <summary>
        /// Per-channel values in R, G, B order; PreprocessImage subtracts Mean and then divides by
        /// Std for each channel of each pixel.
        /// </summary>
        private static readonly float[] Mean = [0.48145466f, 0.4578275f, 0.40821073f];
        private static readonly float[] Std = [0.26862954f, 0.26130258f, 0.27577711f];

        /// <summary>
        /// Set before any loading is tried, so a missing, failed or rejected load is not retried on
        /// every call; only Invalidate and Unload clear it.
        /// </summary>
        private bool _initAttempted;

        /// <summary>
        /// Reading this property can trigger the full model load and the text embedding pass. It is
        /// true only when both sessions and the text cache exist.
        /// </summary>
        public bool IsAvailable
        {
            get
            {
                EnsureInitialized();
                return _visualSession != null && _textSession != null && _cachedTextFeatures != null;
            }
        }

        /// <summary>
        /// Passes through to the model manager without loading anything.
        /// </summary>
        public bool ModelsExist => _modelManager.ModelsExist;

        /// <summary>
        /// Guards the flag, the sessions and the caches; load, inference, Unload and Dispose all
        /// take it. Monitor locks are re-entrant, so the nested takes in LoadOnce and
        /// ComputeImageEmbeddingLocked do not deadlock.
        /// </summary>
        private readonly object _initLock = new();

        public ClipTaggerService(ClipModelManager modelManager, TaggingLogger? logger)
        {
            _modelManager = modelManager;
            _logger = logger;
        }

        /// <summary>
        /// Only clears the flag; the current sessions and caches stay in use until the next
        /// EnsureInitialized reloads them, and LoadOnce disposes the old sessions first.
        /// </summary>
        public void Invalidate()
        {
            lock (_initLock)
            {
                _initAttempted = false;
            }
        }

        private void EnsureInitialized()
        {
            // The whole load runs under the init lock, so callers that arrive while another is
            // loading wait for it and then find the sessions ready instead of null; otherwise
            // those queue workers would store no CLIP tags and no embedding for their assets.
            lock (_initLock) LoadOnce();
        }

        private void LoadOnce()
        {
            // Runs with _initLock already held (see EnsureInitialized), so the lock below is
            // re-entrant and the flag check and the loading after it are one step.
            lock (_initLock)
            {
                if (_initAttempted)
                    return;

                _initAttempted = true;
            }

            // Returns with the flag already set, so when the model files are absent no later call
            // tries again until Invalidate or Unload.
            if (!_modelManager.ModelsExist)
                return;

            // Run the ONNX integrity check on first CLIP use
            if (!_modelManager.VerifyModelIntegrity())
                return; // suspected tampering — refuse to load

            try
            {
                _logger?.LogMessage("[CLIP] Lazy-loading ONNX models...");
                // A reload after Invalidate finds the earlier sessions still open; they are freed
                // here before being replaced.
                _visualSession?.Dispose();
                _textSession?.Dispose();

                // The sessions keep their own copy, so the options are released with this block.
                using var options = new SessionOptions
                {
                    GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                    IntraOpNumThreads = 2
                };

                // The text-embedding pass below reads metadata from both sessions, so both must be
                // created before it runs.
                _visualSession = new InferenceSession(_modelManager.VisualModelPath, options);
                _textSession = new InferenceSession(_modelManager.TextModelPath, options);

                // The caches are assigned only at the end of this pass, so a failure part-way
                // through leaves them as they were, and the catch below then drops both sessions.
                CacheTextEmbeddings();
                _logger?.LogMessage("[CLIP] Models loaded successfully.");
            }
            catch (Exception ex)
            {
                _logger?.LogMessage($"[CLIP INIT ERROR] {ex.GetType().Name}: {ex.Message}");

                if (ex.InnerException != null)
                {
                    _logger?.LogMessage($"[CLIP INIT INNER] {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
                }

                _logger?.LogMessage($"[CLIP INIT STACK] {ex.StackTrace}");

                // Nulling the sessions makes IsAvailable false and makes every inference path
                // return an empty result.
                _visualSession?.Dispose();
                _textSession?.Dispose();

                _visualSession = null;
                _textSession = null;
            }
        }

        /// <summary>
        /// Resets the flag as well as freeing everything, so the next call reloads the models from
        /// disk and re-embeds every label.
        /// </summary>
        public void Unload()
        {
            lock (_initLock)
            {
                _visualSession?.Dispose();
                _textSession?.Dispose();

                _visualSession = null;
                _textSession = null;

                _cachedTextFeatures = null;
                _cachedTagNames = null;
                _cachedCategories = null;

                _initAttempted = false;
                _logger?.LogMessage("[CLIP] Models unloaded to free RAM.");
            }
        }

        /// <summary>
        /// The availability check here runs outside the lock; RunInference checks again under it.
        /// Any exception during inference is logged and becomes an empty list, as does an image
        /// that cannot be read.
        /// </summary>
        public async Task<List<TagSuggestion>> SuggestAsync(string imageFilePath)
        {
            EnsureInitialized();

            if (_visualSession == null || _textSession == null || _cachedTextFeatures == null)
                return new List<TagSuggestion>();

            try
            {
                // Moves the preprocessing and both model runs onto the thread pool, keeping the
                // caller's thread free while inference holds the lock.
                return await Task.Run(() => RunInference(imageFilePath));
            }
            catch (Exception ex)
            {
                _logger?.LogMessage($"[CLIP INFERENCE ERROR] {ex.GetType().Name}: {ex.Message}");
                return new List<TagSuggestion>();
            }
        }

        private List<TagSuggestion> RunInference(string imageFilePath)
        {
            // Under the init lock, so an idle Unload or Dispose waits for a running Run instead of
            // freeing the native sessions beneath it. Unload may have run since SuggestAsync
            // checked the sessions, hence the second check.
            lock (_initLock)
            {
                if (_visualSession == null || _textSession == null || _cachedTextFeatures == null)
                    return new List<TagSuggestion>();
                return RunInferenceLocked(imageFilePath);
            }
        }

        /// <summary>
        /// Expects the lock to be held and the sessions and text cache to be non-null; the callers
        /// check both.
        /// </summary>
        private List<TagSuggestion> RunInferenceLocked(string imageFilePath)
        {
            var imageTensor = PreprocessImage(imageFilePath);
            // PreprocessImage returns null for an unreadable or undecodable file, which yields no
            // suggestions rather than an error.
            if (imageTensor == null) return new List<TagSuggestion>();

            // Uses the input named pixel_values when the model declares one, otherwise its first
            // declared input.
            var visualInputName = _visualSession!.InputMetadata.ContainsKey("pixel_values")
                ? "pixel_values"
                : _visualSession.InputMetadata.Keys.First();

            using var visualResults = _visualSession.Run(new[]
            {
                NamedOnnxValue.CreateFromTensor(visualInputName, imageTensor)
            });

            // Some exported models return `image_embeds` separately; others return `last_hidden_state`
            float[] imageEmbedding;
            // When there is no image_embeds output, the first result is flattened in row-major
            // order.
            if (_visualSession.OutputMetadata.Keys.ToList().Contains("image_embeds"))
            {
                imageEmbedding = visualResults.First(r => r.Name == "image_embeds").AsEnumerable<float>().ToArray();
            }
            else
            {
                imageEmbedding = visualResults.First().AsEnumerable<float>().ToArray();
                
                // If it's a 3D sequence hidden state [1, 257, 768], pull the first token ([CLS]) which contains the image summary embedding
                if (imageEmbedding.Length > 1024 && _cachedTextFeatures!.Length > 0) 
                {
                    // For a flattened [1, 257, 768] hidden state, 197,376 floats, taking the first
                    // 768 keeps token 0's vector when the text embedding size is also 768. Outputs
                    // of 1024 floats or fewer are used whole.
                    int embDim = _cachedTextFeatures[0].Length;
                    if (imageEmbedding.Length > embDim)
                    {
                        imageEmbedding = imageEmbedding.Take(embDim).ToArray();
                    }
                }
            }
            
            // With both sides at unit length, each dot product below is the cosine similarity, in
            // the range -1 to 1.
            Normalize(imageEmbedding);

            // similarities[i] belongs to the label at _cachedTagNames[i], so the type slice is
            // indices 0 to typeCount-1 and the mood slice is the rest.
            var similarities = new float[_cachedTextFeatures!.Length];
            for (int i = 0; i < _cachedTextFeatures.Length; i++)
            {
                similarities[i] = DotProduct(imageEmbedding, _cachedTextFeatures[i]);
            }

            // Softmax per category pool (Type and Mood).
            // The "__reject__" tags participate in the softmax so a genuinely
            // "plain"/"simple" image can win outright and produce no tag.
            int typeCount = ClipVocabulary.TypeLabels.Length;
            // Scaling by 100 sharpens small gaps: similarities 0.30 and 0.28 become 30 and 28, and
            // the softmax gives about 0.88 and 0.12.
            var typeProbabilities = SoftmaxSlice(similarities, 0, typeCount, logitScale: 100.0f);
            var moodProbabilities = SoftmaxSlice(similarities, typeCount, similarities.Length - typeCount, logitScale: 100.0f);

            LogTopN("Type", typeProbabilities, similarities, 0);
            LogTopN("Mood", moodProbabilities, similarities, typeCount);

            var suggestions = new List<TagSuggestion>();
            // Each pool is filtered with its own confidence floor and tag limit; type suggestions
            // come first in the list, then mood.
            suggestions.AddRange(PickTags(typeProbabilities, similarities, 0,
                minConfidence: ClipVocabulary.MinTypeConfidence, maxTags: ClipVocabulary.MaxTypeTagsPerAsset));
            suggestions.AddRange(PickTags(moodProbabilities, similarities, typeCount,
                minConfidence: ClipVocabulary.MinMoodConfidence, maxTags: ClipVocabulary.MaxMoodTagsPerAsset)); // strict: "one mood or none"

            return suggestions;
        }

        /// <summary>
        /// Scales one category's slice of the logits and runs the softmax
        /// over that slice alone, so each category's labels form their own pool.
        /// </summary>
        private static float[] SoftmaxSlice(float[] source, int offset, int length, float logitScale)
        {
            // Copies the slice so the shared similarity array is never changed; offset plus length
            // must stay within the source.
            var scaled = new float[length];
            for (int i = 0; i < length; i++)
                scaled[i] = source[offset + i] * logitScale;
            return Softmax(scaled);
        }

        /// <summary>
        /// Picks up to <paramref name="maxTags"/> tags from one category pool
        /// (a contiguous slice of the per-label probability array).
        ///
        /// "__reject__" entries may still win the softmax (so a plain image is
        /// recognised as one) but are always filtered out of the final results.
        /// </summary>
        private List<TagSuggestion> PickTags(
            float[] probabilities,
            float[] similarities,
            int cacheOffset,
            float minConfidence,
            int maxTags)
        {
            // A label is kept only if it is not the reject sentinel, its probability reaches
            // minConfidence and its raw similarity reaches the vocabulary threshold. The survivors
            // are sorted by probability and cut to maxTags. A reject label that takes most of the
            // pool's mass, say 0.7, leaves the others at most 0.3 in total.
            var selected = new List<TagSuggestion>();

            foreach (var (prob, localIdx) in probabilities
                .Select((p, localIdx) => (p, localIdx))
                .Where(x =>
                {
                    int idx = cacheOffset + x.localIdx;
                    if (_cachedTagNames![idx] == ClipVocabulary.RejectTagSentinel) return false;
                    if (x.p < minConfidence) return false;
                    // Semantic sanity check
                    if (similarities[idx] < ClipVocabulary.MinSimilarityThreshold) return false;
                    return true;
                })
                .OrderByDescending(x => x.p)
                .Take(maxTags))
            {
                // The slice index is shifted back by the pool offset to find the label's name and
                // category in the shared caches.
                int idx = cacheOffset + localIdx;
                selected.Add(new TagSuggestion
                {
                    TagName = _cachedTagNames![idx],
                    Confidence = prob,
                    Source = TagSource.Clip,
                    Category = _cachedCategories![idx]
                });
            }

            return selected;
        }

        /// <summary>
        /// Returns at once without a logger, so no sorting is done. Reject labels are included
        /// here, which shows when they won the pool.
        /// </summary>
        private void LogTopN(string pool, float[] probabilities, float[] similarities, int cacheOffset, int n = 5)
        {
            if (_logger == null) return;

            // Each entry reads name=similarity/probability to three decimals, such as
            // x=0.281/0.640, sorted by probability.
            var topVotes = probabilities
                .Select((p, localIdx) => (sim: similarities[cacheOffset + localIdx], prob: p, name: _cachedTagNames![cacheOffset + localIdx]))
                .OrderByDescending(x => x.prob)
                .Take(n)
                .Select(t => $"{t.name}={t.sim:F3}/{t.prob:F3}");
            _logger.LogMessage($"  [CLIP {pool} top{n}] {string.Join(", ", topVotes)}");
        }

        /// <summary>
        /// Runs once per load, under the init lock, after both sessions exist. It embeds every type
        /// and mood prompt one at a time and stores the normalized vectors with their tag names and
        /// categories.
        /// </summary>
        private void CacheTextEmbeddings()
        {
            // Single combined text embedding pass (type + mood prompts).
            var allPromptSets = ClipVocabulary.TypeLabels
                .Concat(ClipVocabulary.MoodLabels)
                .ToArray();
            // The tag-name arrays must list labels in the same order and count as the prompt
            // arrays, or names would pair with the wrong vectors.
            var allTagNames = ClipVocabulary.TypeTagNames
                .Concat(ClipVocabulary.MoodTagNames)
                .ToArray();
            // Produces one Type entry for each type prompt followed by one Mood entry for each
            // mood prompt, matching the concatenation above.
            var allCategories = Enumerable.Repeat(TagCategory.Type, ClipVocabulary.TypeLabels.Length)
                .Concat(Enumerable.Repeat(TagCategory.Mood, ClipVocabulary.MoodLabels.Length))
                .ToArray();

            // Looks for merges.txt in the text model's folder; a vocabulary or merges file that is
            // not on disk is passed to the tokenizer as null.
            var modelDir = Path.GetDirectoryName(_modelManager.TextModelPath)!;
            var vocabPath = _modelManager.VocabPath;
            var mergesPath = Path.Combine(modelDir, "merges.txt");
            var tokenizer = new ClipTokenizer(
                File.Exists(vocabPath) ? vocabPath : null,
                File.Exists(mergesPath) ? mergesPath : null);

            // Print ONNX model input names for debugging
            var inputNames = _textSession!.InputMetadata.Keys.ToList();
            var outputNames = _textSession.OutputMetadata.Keys.ToList();
            _logger?.LogMessage($"[CLIP] Text model inputs: [{string.Join(", ", inputNames)}]");
            _logger?.LogMessage($"[CLIP] Text model outputs: [{string.Join(", ", outputNames)}]");

            // Logs each text input's element type and dimensions, which shows whether the model
            // expects fixed-length token sequences.
            foreach (var key in inputNames)
            {
                var meta = _textSession.InputMetadata[key];
                _logger?.LogMessage($"[CLIP]   input '{key}': type={meta.ElementType}, dims=[{string.Join(",", meta.Dimensions)}]");
            }

            // Image tower IO — needed to diagnose projection vs raw-embedding outputs.
            var visualInputNames  = _visualSession!.InputMetadata.Keys.ToList();
            var visualOutputNames = _visualSession.OutputMetadata.Keys.ToList();
            _logger?.LogMessage($"[CLIP] Visual model inputs: [{string.Join(", ", visualInputNames)}]");
            _logger?.LogMessage($"[CLIP] Visual model outputs: [{string.Join(", ", visualOutputNames)}]");

            // The mask marks each token id of 0 as 0 and every other id as 1, so id 0 is treated
            // as padding.
            bool needsAttentionMask = _textSession.InputMetadata.ContainsKey("attention_mask");
            var textInputName = inputNames.Contains("input_ids") ? "input_ids" : inputNames.First();
            _logger?.LogMessage($"[CLIP] Using text input name: '{textInputName}', needsAttentionMask: {needsAttentionMask}");

            // Filled in prompt order, so textFeatures[i] matches allTagNames[i] and
            // allCategories[i].
            var textFeatures = new float[allPromptSets.Length][];

            // For SentenceTransformer models, we need the "text_embeds" output directly
            // It already applies mean pooling + normalization internally.
            var textOutputName = outputNames.Contains("text_embeds") ? "text_embeds" 
                               : outputNames.Contains("sentence_embedding") ? "sentence_embedding" 
                               : null;

            // The named outputs are preferred; without them the first output is used and may need
            // token extraction below.
            if (textOutputName != null)
                _logger?.LogMessage($"[CLIP] Using text output: '{textOutputName}'");
            else
                _logger?.LogMessage($"[CLIP] Using first text output as fallback");

            // Each prompt is a separate run with a batch of one, so prompts of different token
            // lengths never share a tensor.
            for (int i = 0; i < allPromptSets.Length; i++)
            {
                var tokens = tokenizer.Tokenize(allPromptSets[i]);
                var inputIdsLong = tokens.Select(t => (long)t).ToArray();
                // Shape [1, tokens.Length]: one row holding every token id as a long.
                var tensor = new DenseTensor<long>(inputIdsLong, new[] { 1, tokens.Length });

                var inputs = new List<NamedOnnxValue>
                {
                    NamedOnnxValue.CreateFromTensor(textInputName, tensor)
                };

                if (needsAttentionMask)
                {
                    var attentionLong = tokens.Select(t => t == 0 ? 0L : 1L).ToArray();
                    var maskTensor = new DenseTensor<long>(attentionLong, new[] { 1, tokens.Length });
                    inputs.Add(NamedOnnxValue.CreateFromTensor("attention_mask", maskTensor));
                }

                using var results = _textSession.Run(inputs);
                float[] vector;

                if (textOutputName != null)
                {
                    vector = results.First(r => r.Name == textOutputName).AsEnumerable<float>().ToArray();
                }
                else
                {
                    vector = results.First().AsEnumerable<float>().ToArray();
                    
                    // If it's a sequence hidden state [1, N, D] (e.g. older CLIP T2T exports), extract the EOS token (49407)
                    if (vector.Length > 1024) 
                    {
                        // Treats the flat output as [1, seqLen, hiddenDim]: 77 tokens and 39,424
                        // floats give hiddenDim 512.
                        int seqLen = tokens.Length;
                        int hiddenDim = vector.Length / seqLen;
                        _logger?.LogMessage($"[CLIP] Text output seems like sequence: len={vector.Length}, seqLen={seqLen}, hiddenDim={hiddenDim}");
                        
                        // Find the EOS token (49407) position in the tokens array
                        int eosPos = 0;
                        // Takes the first end-of-text token; if none is found eosPos stays 0 and
                        // the first token's vector is used. With the end token at position 6 and
                        // hiddenDim 512, floats 3072 to 3583 are kept.
                        for (int t = 0; t < tokens.Length; t++)
                        {
                            if (tokens[t] == ClipTokenizer.EotToken) { eosPos = t; break; }
                        }
                        vector = vector.Skip(eosPos * hiddenDim).Take(hiddenDim).ToArray();
                        if (i == 0) _logger?.LogMessage($"[CLIP] Extracted EOS embedding at pos {eosPos}, dim={vector.Length}");
                    }
                }

                // Unit length here lets RunInferenceLocked compare vectors by plain dot product.
                Normalize(vector);
                textFeatures[i] = vector;
            }

            // All three caches are replaced together, only after every prompt has been embedded.
            _cachedTextFeatures = textFeatures;
            _cachedTagNames = allTagNames;
            _cachedCategories = allCategories;

            _logger?.LogMessage($"[CLIP] Cached {textFeatures.Length} text embeddings, dim={textFeatures[0].Length}");
        }

        /// <summary>
        /// Produces a [1, 3, 224, 224] tensor in channel, row, column order, or null if anything
        /// fails. The resize targets exactly 224 by 224 and does not keep the aspect ratio.
        /// </summary>
        private static DenseTensor<float>? PreprocessImage(string filePath)
        {
            try
            {
                using var stream = File.OpenRead(filePath);
                using var original = SKBitmap.Decode(stream);
                if (original == null) return null;

                // Resize using Skia (High quality)
                using var resized = original.Resize(new SKImageInfo(ImageSize, ImageSize), SKFilterQuality.High);
                if (resized == null) return null;

                var tensor = new DenseTensor<float>(new[] { 1, 3, ImageSize, ImageSize });

                for (int y = 0; y < ImageSize; y++)
                {
                    for (int x = 0; x < ImageSize; x++)
                    {
                        var pixel = resized.GetPixel(x, y);
                        
                        // A red value of 255 becomes 1.0 and then (1.0 - 0.4815) / 0.2686, about
                        // 1.93; a value of 0 becomes about -1.79.
                        float r = pixel.Red / 255f;
                        float g = pixel.Green / 255f;
                        float b = pixel.Blue / 255f;

                        tensor[0, 0, y, x] = (r - Mean[0]) / Std[0];
                        tensor[0, 1, y, x] = (g - Mean[1]) / Std[1];
                        tensor[0, 2, y, x] = (b - Mean[2]) / Std[2];
                    }
                }

                return tensor;
            }
            catch
            {
                // A missing file, an I/O error or a decoding exception all end up as null; the
                // callers treat that as no result.
                return null;
            }
        }

        /// <summary>
        /// Scales in place to unit length, so [3, 4] has norm 5 and becomes [0.6, 0.8]. An all-zero
        /// vector is left unchanged.
        /// </summary>
        private static void Normalize(float[] vector)
        {
            float norm = 0;
            for (int i = 0; i < vector.Length; i++) norm += vector[i] * vector[i];
            norm = MathF.Sqrt(norm);
            if (norm > 0)
                for (int i = 0; i < vector.Length; i++) vector[i] /= norm;
        }

        /// <summary>
        /// Uses only the shorter length, so vectors of different sizes still give a score, though a
        /// partial one.
        /// </summary>
        private static float DotProduct(float[] a, float[] b)
        {
            float sum = 0;
            int len = Math.Min(a.Length, b.Length);
            for (int i = 0; i < len; i++) sum += a[i] * b[i];
            return sum;
        }

        /// <summary>
        /// Subtracting the maximum keeps MathF.Exp from overflowing after the 100x scaling without
        /// changing the result: [2, 1, 0] gives about [0.665, 0.245, 0.090].
        /// </summary>
        private static float[] Softmax(float[] values)
        {
            float max = values.Max();
            var exps = values.Select(v => MathF.Exp(v - max)).ToArray();
            float sum = exps.Sum();
            return exps.Select(e => e / sum).ToArray();
        }

        // Public embedding helpers
        public float[]? ComputeImageEmbedding(string imagePath)
        {
            // Load, session check and Run all happen under the init lock, so Unload or Dispose
            // (an idle queue, app exit) waits for this inference rather than freeing its session.
            lock (_initLock) return ComputeImageEmbeddingLocked(imagePath);
        }

        /// <summary>
        /// Follows the same preprocessing, output choice and normalization as the tagging path, so
        /// its vectors can be compared with ComputeTextEmbedding's by dot product. Unlike
        /// SuggestAsync it needs only the visual session, and any exception yields null.
        /// </summary>
        private float[]? ComputeImageEmbeddingLocked(string imagePath)
        {
            EnsureInitialized();
            if (_visualSession == null) return null;
            try
            {
                var imageTensor = PreprocessImage(imagePath);
                if (imageTensor == null) return null;

                var visualInputName = _visualSession.InputMetadata.ContainsKey("pixel_values")
                    ? "pixel_values"
                    : _visualSession.InputMetadata.Keys.First();

                using var visualResults = _visualSession.Run(new[]
                {
                    NamedOnnxValue.CreateFromTensor(visualInputName, imageTensor)
                });

                float[] imageEmbedding;
                if (_visualSession.OutputMetadata.Keys.ToList().Contains("image_embeds"))
                {
                    imageEmbedding = visualResults.First(r => r.Name == "image_embeds").AsEnumerable<float>().ToArray();
                }
                else
                {
                    imageEmbedding = visualResults.First().AsEnumerable<float>().ToArray();
                    // The hidden-state cut needs the text cache for its length; without a cache
                    // the whole flattened output is kept.
                    if (imageEmbedding.Length > 1024 && _cachedTextFeatures != null && _cachedTextFeatures.Length > 0) 
                    {
                        int embDim = _cachedTextFeatures[0].Length;
                        if (imageEmbedding.Length > embDim)
                        {
                            imageEmbedding = imageEmbedding.Take(embDim).ToArray();
                        }
                    }
                }
                
                Normalize(imageEmbedding);
                return imageEmbedding;
            }
            catch { return null; }
        }

        public float[]? ComputeTextEmbedding(string text)
        {
            // Under the init lock for the same reason as ComputeImageEmbedding: AI search can run
            // while the queue's idle Unload frees the sessions.
            lock (_initLock) return ComputeTextEmbeddingLocked(text);
        }

        /// <summary>
        /// Repeats the per-prompt steps of CacheTextEmbeddings for one string, so search queries
        /// land in the same space as the cached labels. It builds a new tokenizer on each call, and
        /// any exception yields null.
        /// </summary>
        private float[]? ComputeTextEmbeddingLocked(string text)
        {
            EnsureInitialized();
            if (_textSession == null) return null;
            try
            {
                var modelDir = Path.GetDirectoryName(_modelManager.TextModelPath)!;
                var vocabPath = _modelManager.VocabPath;
                var mergesPath = Path.Combine(modelDir, "merges.txt");
                // The tokenizer files are looked up on every call, so a vocabulary or merges file
                // placed on disk after load is picked up here.
                var tokenizer = new ClipTokenizer(File.Exists(vocabPath) ? vocabPath : null, File.Exists(mergesPath) ? mergesPath : null);

                var tokens = tokenizer.Tokenize(text);
                var inputIdsLong = tokens.Select(t => (long)t).ToArray();
                var tensor = new DenseTensor<long>(inputIdsLong, new[] { 1, tokens.Length });

                var inputNames = _textSession.InputMetadata.Keys.ToList();
                var textInputName = inputNames.Contains("input_ids") ? "input_ids" : inputNames.First();
                bool needsAttentionMask = _textSession.InputMetadata.ContainsKey("attention_mask");

                var inputs = new List<NamedOnnxValue>
                {
                    NamedOnnxValue.CreateFromTensor(textInputName, tensor)
                };

                if (needsAttentionMask)
                {
                    var attentionLong = tokens.Select(t => t == 0 ? 0L : 1L).ToArray();
                    var maskTensor = new DenseTensor<long>(attentionLong, new[] { 1, tokens.Length });
                    inputs.Add(NamedOnnxValue.CreateFromTensor("attention_mask", maskTensor));
                }

                using var results = _textSession.Run(inputs);
                // Output names are read after the run only to choose which result to use; the run
                // itself returns every output.
                var outputNames = _textSession.OutputMetadata.Keys.ToList();
                var textOutputName = outputNames.Contains("text_embeds") ? "text_embeds" 
                                   : outputNames.Contains("sentence_embedding") ? "sentence_embedding" 
                                   : null;

                float[] vector;
                if (textOutputName != null)
                {
                    vector = results.First(r => r.Name == textOutputName).AsEnumerable<float>().ToArray();
                }
                else
                {
                    vector = results.First().AsEnumerable<float>().ToArray();
                    // The same rule as in CacheTextEmbeddings: for a long output, take the vector
                    // at the first end-of-text token, or at position 0 if there is none.
                    if (vector.Length > 1024) 
                    {
                        int seqLen = tokens.Length;
                        int hiddenDim = vector.Length / seqLen;
                        int eosPos = 0;
                        for (int t = 0; t < tokens.Length; t++)
                        {
                            if (tokens[t] == ClipTokenizer.EotToken) { eosPos = t; break; }
                        }
                        vector = vector.Skip(eosPos * hiddenDim).Take(hiddenDim).ToArray();
                    }
                }

                Normalize(vector);
                return vector;
            }
            catch { return null; }
        }

        /// <summary>
        /// Copies the raw float bits, four bytes each in the machine's byte order, so 512 floats
        /// become 2048 bytes.
        /// </summary>
        public static byte[] SerializeEmbedding(float[] embedding)
        {
            var bytes = new byte[embedding.Length * 4];
            Buffer.BlockCopy(embedding, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>
        /// Null or empty input returns null. Otherwise 2048 bytes give 512 floats, read back in the
        /// machine's byte order as written by SerializeEmbedding.
        /// </summary>
        public static float[]? DeserializeEmbedding(byte[]? bytes)
        {
            if (bytes == null || bytes.Length == 0) return null;
            var embedding = new float[bytes.Length / 4];
            Buffer.BlockCopy(bytes, 0, embedding, 0, bytes.Length);
            return embedding;
        }

        /// <summary>
        /// Because the flag stays set, a later EnsureInitialized does not reload: IsAvailable is
        /// false, SuggestAsync returns empty lists and the embedding methods return null.
        /// </summary>
        public void Dispose()
        {
            // Caches and the init flag are not reset here.
            // Under the init lock, so a queue worker unloading the models at the same moment (the
            // queue goes idle as the app exits) cannot free the same native sessions twice, and a
            // running inference, which holds the lock, finishes before its session is freed.
            lock (_initLock)
            {
                _visualSession?.Dispose();
                _textSession?.Dispose();
                _visualSession = null;
                _textSession = null;
            }
        }
    }
}
