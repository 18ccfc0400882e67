using System.Text;
using Microsoft.EntityFrameworkCore;
using PelveNor.Core.Models;
using PelveNor.Core.Tagging;
using SkiaSharp;
using Xunit;

namespace PelveNor.Core.Tests;

/// <summary>
/// The CLIP and learned layers behind the AI-tagging licence, with the tiny stand-in models placed
/// where ClipModelManager looks.
/// </summary>
public sealed class TaggingClipTests
{
    private static async Task<TestEnvironment> CreateWithModelsAsync(bool licensed)
    {
        var env = await TestEnvironment.CreateAsync(licensed ? new AiTaggingLicense() : null);
        TinyClipModels.Install(env.ModelsRoot);
        return env;
    }

    [Fact]
    public async Task Licensed_ClipSuggestionsAndEmbeddingAreStored()
    {
        await using var env = await CreateWithModelsAsync(licensed: true);
        var id = await env.AddAssetAsync(env.DrawFlat("asset_07.png", SKColors.Red));

        await env.TagAsync(id);

        await using var db = env.CreateDb();
        var asset = await db.Assets.Include(a => a.AssetTags).ThenInclude(at => at.Tag).SingleAsync();
        Assert.Contains(asset.AssetTags, at => at.Tag is { Name: "Fire", Category: TagCategory.Type } && at.Source == TagSource.Clip);
        Assert.Contains(asset.AssetTags, at => at.Tag is { Name: "Warm", Category: TagCategory.Mood } && at.Source == TagSource.Clip);
        var embedding = ClipTaggerService.DeserializeEmbedding(asset.ClipEmbedding)!;
        Assert.True(embedding[0] > 0.9f, "a red picture embeds along the red axis");
    }

    [Fact]
    public async Task Licensed_EveryAssetOfABatchGetsItsEmbedding()
    {
        await using var env = await CreateWithModelsAsync(licensed: true);
        var ids = new List<int>();
        for (var i = 0; i < 4; i++)
            ids.Add(await env.AddAssetAsync(env.DrawFlat($"batch_{i}.png", SKColors.Red)));
        var queue = env.Get<TaggingQueue>();
        queue.Start();
        var idle = TaggingTestKit.WaitIdleAsync(queue);

        // Workers that ask for CLIP while the first one is still loading it wait for the load, and
        // two workers that create the same new tag at once both end up using one row.
        queue.EnqueueMany(ids);
        await idle;

        await using var db = env.CreateDb();
        Assert.All(await db.Assets.ToListAsync(), a => Assert.NotNull(a.ClipEmbedding));
    }

    [Fact]
    public async Task Trial_LeavesClipAndEmbeddingAlone()
    {
        await using var env = await CreateWithModelsAsync(licensed: false);
        var id = await env.AddAssetAsync(env.DrawFlat("asset_07.png", SKColors.Red));

        await env.TagAsync(id);

        await using var db = env.CreateDb();
        Assert.DoesNotContain(await db.AssetTags.ToListAsync(), at => at.Source is TagSource.Clip or TagSource.Learned);
        Assert.Null((await db.Assets.SingleAsync()).ClipEmbedding);
    }

    [Fact]
    public async Task TextEmbedding_ComesFromTheDownloadedVocabulary_AndIsStable()
    {
        await using var env = await CreateWithModelsAsync(licensed: true);
        var clip = env.Get<ClipTaggerService>();

        var first = clip.ComputeTextEmbedding("Flickering");
        var second = clip.ComputeTextEmbedding("Flickering");

        // The vocabulary maps the word to the red axis; hashed fallback ids would land elsewhere.
        Assert.Equal(TinyClipModels.Axis(0), first);
        Assert.Equal(first, second);
    }

    [Fact]
    public async Task ThreeConfirmedExamples_MakeALearnedTag()
    {
        await using var env = await CreateWithModelsAsync(licensed: true);
        var clip = env.Get<ClipTaggerService>();
        await using (var db = env.CreateDb())
        {
            var learned = new Tag { Name = "Crimson Wash", Category = TagCategory.Custom };
            for (var i = 0; i < 3; i++)
            {
                var path = env.DrawFlat($"example_{i}.png", new SKColor((byte)(200 + i * 20), 0, 0));
                var example = new Asset
                {
                    FilePath = path, FileName = Path.GetFileName(path), FileType = ".png",
                    ClipEmbedding = ClipTaggerService.SerializeEmbedding(clip.ComputeImageEmbedding(path)!),
                };
                example.AssetTags.Add(new AssetTag { Tag = learned, Source = TagSource.Clip, IsConfirmedByUser = true });
                db.Assets.Add(example);
            }
            await db.SaveChangesAsync();
        }
        var id = await env.AddAssetAsync(env.DrawFlat("new_07.png", SKColors.Red));

        await env.TagAsync(id);

        await using var check = env.CreateDb();
        var tag = Assert.Single(check.AssetTags.Include(at => at.Tag), at => at.AssetId == id && at.Tag.Name == "Crimson Wash");
        Assert.Equal(TagSource.Learned, tag.Source);
    }
}

/// <summary>
/// Stand-in CLIP files for tests: two ONNX models with the input/output names ClipTaggerService
/// reads, and a vocab.json / merges.txt in the layout the model download gives. No real weights
/// are reachable here, so the models are built from a handful of ops:
///   visual: pixel_values [1,3,224,224] → mean per channel → Relu → MatMul → + bias → image_embeds [1,4]
///           so a red picture points along e0, a green one along e1, and every picture has a
///           small e3 part (the bias);
///   text:   input_ids [1,77] → Mod 64 → Gather rows of a table → sum → text_embeds [1,4]
///           so a text's vector is the sum of its tokens' table rows.
/// The vocabulary knows three words, each taken from exactly one CLIP label:
///   "flickering" (the Fire type label) → e0, "snowflakes" (Snow) → e1, "amber" (the Warm mood) → e3.
/// Every other word, and the start/end/padding ids, map to zero rows.
/// </summary>
internal static class TinyClipModels
{
    private const int Dim = 4;
    private const int TableRows = 64; // 49406 % 64 = 62 and 49407 % 64 = 63: zero rows

    // Merges apply lowest rank first, so "snowflakes" comes first: its own "snow f" merge must
    // outrank flickering's "f l", or the word would be split and dropped.
    internal static readonly (string Word, int Id, int Axis)[] Words =
    [
        ("snowflakes", 2, 1),
        ("flickering", 1, 0),
        ("amber", 3, 3),
    ];

    /// <summary>Writes the four files where a ClipModelManager with this root looks for the default model.</summary>
    internal static ClipModelManager Install(string modelsRoot)
    {
        var manager = new ClipModelManager(() => ClipModelManager.DefaultModelId, modelsRoot);
        Directory.CreateDirectory(Path.GetDirectoryName(manager.VisualModelPath)!);
        File.WriteAllBytes(manager.VisualModelPath, VisualModel());
        File.WriteAllBytes(manager.TextModelPath, TextModel());
        WriteTokenizer(Path.GetDirectoryName(manager.TextModelPath)!);
        return manager;
    }

    /// <summary>The unit vector a known word embeds to.</summary>
    internal static float[] Axis(int axis)
    {
        var v = new float[Dim];
        v[axis] = 1f;
        return v;
    }

    // vocab.json as Hugging Face serves it (token → id, end-of-word marker on the last piece) and
    // merges.txt with its "#version" header line; the merges build each known word letter by letter.
    private static void WriteTokenizer(string dir)
    {
        var vocab = new StringBuilder("{\"<|startoftext|>\": 49406, \"<|endoftext|>\": 49407");
        var merges = new StringBuilder("#version: 0.2\n");
        foreach (var (word, id, _) in Words)
        {
            vocab.Append($", \"{word}</w>\": {id}");
            string left = word[0].ToString();
            for (int i = 1; i < word.Length; i++)
            {
                string right = i == word.Length - 1 ? word[i] + "</w>" : word[i].ToString();
                merges.Append(left).Append(' ').Append(right).Append('\n');
                left += right;
            }
        }
        vocab.Append('}');
        File.WriteAllText(Path.Combine(dir, "vocab.json"), vocab.ToString());
        File.WriteAllText(Path.Combine(dir, "merges.txt"), merges.ToString());
    }

    private static byte[] VisualModel()
    {
        var w = new float[3 * Dim];
        w[0 * Dim + 0] = 1f; // red   → e0
        w[1 * Dim + 1] = 1f; // green → e1
        w[2 * Dim + 2] = 1f; // blue  → e2
        var bias = new float[Dim];
        bias[3] = 0.5f;
        var graph = new Proto()
            .Message(1, Node("ReduceMean", ["pixel_values"], ["mean"], IntsAttr("axes", 2, 3), IntAttr("keepdims", 0)))
            .Message(1, Node("Relu", ["mean"], ["pos"]))
            .Message(1, Node("MatMul", ["pos", "W"], ["proj"]))
            .Message(1, Node("Add", ["proj", "B"], ["image_embeds"]))
            .String(2, "visual")
            .Message(5, FloatTensor("W", [3, Dim], w))
            .Message(5, FloatTensor("B", [Dim], bias))
            .Message(11, ValueInfo("pixel_values", 1, 1, 3, 224, 224))
            .Message(12, ValueInfo("image_embeds", 1, 1, Dim));
        return Model(graph);
    }

    private static byte[] TextModel()
    {
        var table = new float[TableRows * Dim];
        foreach (var (_, id, axis) in Words) table[id * Dim + axis] = 1f;
        var graph = new Proto()
            .Message(1, Node("Mod", ["input_ids", "K"], ["row"]))
            .Message(1, Node("Gather", ["T", "row"], ["rows"], IntAttr("axis", 0)))
            .Message(1, Node("ReduceSum", ["rows"], ["text_embeds"], IntsAttr("axes", 1), IntAttr("keepdims", 0)))
            .String(2, "text")
            .Message(5, new Proto().Int(2, 7).String(8, "K").Int(7, TableRows)) // int64 scalar
            .Message(5, FloatTensor("T", [TableRows, Dim], table))
            .Message(11, ValueInfo("input_ids", 7, 1, 77))
            .Message(12, ValueInfo("text_embeds", 1, 1, Dim));
        return Model(graph);
    }

    // ── ONNX protobuf (field numbers from onnx.proto) ───────────────────
    private static byte[] Model(Proto graph) => new Proto()
        .Int(1, 7)                                         // ir_version
        .Message(8, new Proto().String(1, "").Int(2, 12)) // opset_import: ai.onnx 12 (axes as attributes)
        .Message(7, graph)
        .ToArray();

    private static Proto Node(string op, string[] inputs, string[] outputs, params Proto[] attributes)
    {
        var node = new Proto();
        foreach (var i in inputs) node.String(1, i);
        foreach (var o in outputs) node.String(2, o);
        node.String(4, op);
        foreach (var a in attributes) node.Message(5, a);
        return node;
    }

    private static Proto IntAttr(string name, long value) => new Proto().String(1, name).Int(3, value).Int(20, 2);

    private static Proto IntsAttr(string name, params long[] values)
    {
        var attr = new Proto().String(1, name);
        foreach (var v in values) attr.Int(8, v);
        return attr.Int(20, 7);
    }

    private static Proto FloatTensor(string name, long[] dims, float[] data)
    {
        var t = new Proto();
        foreach (var d in dims) t.Int(1, d);
        t.Int(2, 1).String(8, name);
        var raw = new byte[data.Length * 4];
        Buffer.BlockCopy(data, 0, raw, 0, raw.Length); // raw_data is little-endian, as on x64/arm64
        return t.Bytes(9, raw);
    }

    private static Proto ValueInfo(string name, int elemType, params long[] dims)
    {
        var shape = new Proto();
        foreach (var d in dims) shape.Message(1, new Proto().Int(1, d));
        var tensorType = new Proto().Int(1, elemType).Message(2, shape);
        return new Proto().String(1, name).Message(2, new Proto().Message(1, tensorType));
    }

    /// <summary>Just enough protobuf writing for the messages above.</summary>
    private sealed class Proto
    {
        private readonly MemoryStream _buffer = new();

        public Proto Int(int field, long value)
        {
            Varint((ulong)(field << 3));
            Varint((ulong)value);
            return this;
        }

        public Proto String(int field, string value) => Bytes(field, Encoding.UTF8.GetBytes(value));
        public Proto Message(int field, Proto message) => Bytes(field, message.ToArray());

        public Proto Bytes(int field, byte[] value)
        {
            Varint((ulong)(field << 3 | 2));
            Varint((ulong)value.Length);
            _buffer.Write(value);
            return this;
        }

        public byte[] ToArray() => _buffer.ToArray();

        private void Varint(ulong value)
        {
            while (value >= 0x80)
            {
                _buffer.WriteByte((byte)(value | 0x80));
                value >>= 7;
            }
            _buffer.WriteByte((byte)value);
        }
    }
}
