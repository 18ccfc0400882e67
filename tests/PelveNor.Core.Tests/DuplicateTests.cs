/*
 * Checks the duplicate search end to end against a test library. Rows are added straight through
 * the database context, pictures are drawn with SkiaSharp, and FindDuplicatesAsync groups them.
 * The first test hashes real files and reads the stored hashes back. The second plants hashes
 * directly to pin the bit-distance limit. The third scans a watched folder holding clips to show
 * that their frames stay out of the groups. Draw makes the same picture at any size, so a resized
 * copy stays close in hash.
 */
using Microsoft.EntityFrameworkCore;
using PelveNor.Core.Models;
using PelveNor.Core.Services;
using SkiaSharp;
using Xunit;

namespace PelveNor.Core.Tests;

public class DuplicateTests
{
    [Fact]
    public async Task Copy_and_resized_copy_are_grouped_and_hashes_are_saved()
    {
        await using var env = await TestEnvironment.CreateAsync();
        var folder = env.Folder("pack");
        // The original is 400×300, the size Draw's coordinates are laid out in, so it is drawn
        // unscaled.
        var original = Draw(folder, "flare.png", 400, 300, stripes: false);
        var copy = Path.Combine(folder, "flare copy.png");
        File.Copy(original, copy);
        // 200×150 JPEG hashes a couple of bits away from the exact pair, so it can only join that
        // pair's group: the identical pair is never a candidate in the similar-content pass.
        var resized = Draw(folder, "flare small.jpg", 200, 150, stripes: false);
        // The striped picture shares no shapes with the flare, so it must stay out of every group.
        var unrelated = Draw(folder, "grain.png", 400, 300, stripes: true);
        // Only a path: no file is written, so hashing it fails.
        var missing = Path.Combine(folder, "gone.png");
        // Ids come back in the order of the paths, which the slices below rely on: 0 to 2 are the
        // flare pictures, 3 the stripes and 4 the missing file.
        var ids = await AddAssetsAsync(env, original, copy, resized, unrelated, missing);

        var groups = await env.Get<IDuplicateDetectionService>().FindDuplicatesAsync();

        var group = Assert.Single(groups);
        // Both sides are sorted, so the order of assets inside the group is not part of the check.
        Assert.Equal(ids[..3].Order(), group.Assets.Select(a => a.Id).Order());
        Assert.Equal(DuplicateReason.SimilarContent, group.Reason);
        await using var db = env.CreateDb();
        // Ordering by Id lines the hashes up with the ids array.
        var hashes = await db.Assets.OrderBy(a => a.Id).Select(a => a.PerceptualHash).ToListAsync();
        // Hashes are stored for the next run; the unreadable file stays unhashed so it is retried.
        Assert.All(hashes[..4], h => Assert.NotNull(h));
        Assert.Null(hashes[4]);
    }

    [Fact]
    public async Task Hashes_within_ten_bits_form_a_similar_content_group()
    {
        await using var env = await TestEnvironment.CreateAsync();
        const ulong seed = 0x213C3DD2EDFC5221;
        // These paths have no files behind them; the hashes are written straight into the rows
        // below, so the search works from the stored values.
        var ids = await AddAssetsAsync(env, "a.png", "b.png", "c.png");
        await using (var db = env.CreateDb())
        {
            var assets = await db.Assets.OrderBy(a => a.Id).ToListAsync();
            assets[0].PerceptualHash = seed;
            assets[1].PerceptualHash = seed ^ 0x3FF;             // 10 bits away: similar
            assets[2].PerceptualHash = seed ^ 0xFFFF_0000_0000_0000; // 16 bits away: not
            await db.SaveChangesAsync();
        }

        var groups = await env.Get<IDuplicateDetectionService>().FindDuplicatesAsync();

        var group = Assert.Single(groups);
        Assert.Equal(DuplicateReason.SimilarContent, group.Reason);
        // c is 16 bits from a and 26 from b, because the two masks touch different bits, so only a
        // and b pair up.
        Assert.Equal(ids[..2], group.Assets.Select(a => a.Id).Order());
    }

    [Fact]
    public async Task Video_frames_are_left_out_of_the_duplicate_search()
    {
        await using var env = await TestEnvironment.CreateAsync();
        var folder = env.Folder("pack");
        var original = Draw(folder, "flare.png", 400, 300, stripes: false);
        File.Copy(original, Path.Combine(folder, "flare copy.png"));
        // Flat clips: every frame of both videos hashes the same.
        TestEnvironment.MakeClip(folder, "grey.mov", "color=c=gray:size=16x16:rate=10:duration=1");
        TestEnvironment.MakeClip(folder, "grey again.mov", "color=c=gray:size=16x16:rate=10:duration=1");
        var watched = (await env.Library.AddWatchedFolderAsync(folder)).Value!;
        // The scan's count is checked first, so the search below runs with the clips in the
        // library.
        Assert.Equal(22, (await env.Library.ScanFolderAsync(watched.Id)).Value);

        var groups = await env.Get<IDuplicateDetectionService>().FindDuplicatesAsync();

        // Only the two flare files come back, although the grey frames all hash alike.
        Assert.Equal(["flare copy.png", "flare.png"], Assert.Single(groups).Assets.Select(a => Path.GetFileName(a.FilePath)).Order());
    }

    /// <summary>
    /// Inserts bare rows with only a path, a name and a dot-less type, and reads no file, so tests
    /// can set other columns themselves.
    /// </summary>
    private static async Task<int[]> AddAssetsAsync(TestEnvironment env, params string[] paths)
    {
        await using var db = env.CreateDb();
        var assets = paths.Select(p => new Asset
        {
            FilePath = p,
            FileName = Path.GetFileName(p),
            FileType = Path.GetExtension(p).TrimStart('.'),
        }).ToList();
        db.Assets.AddRange(assets);
        await db.SaveChangesAsync();
        return assets.Select(a => a.Id).ToArray();
    }

    /// <summary>
    /// The same drawing at any size (an orange disc and a white block on black), or an unrelated
    /// one (yellow stripes on navy).
    /// </summary>
    private static string Draw(string folder, string fileName, int width, int height, bool stripes)
    {
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        {
            // Scaling maps the 400×300 layout onto the target size: for 200×150 both factors are
            // 0.5, so the disc at (120,110) with radius 80 lands at (60,55) with radius 40.
            canvas.Scale(width / 400f, height / 300f);
            canvas.Clear(stripes ? SKColors.Navy : SKColors.Black);
            using var paint = new SKPaint { IsAntialias = true };
            if (stripes)
            {
                paint.Color = SKColors.Yellow;
                // Five bands, each 25 high, at y 0, 60, 120, 180 and 240.
                for (var i = 0; i < 5; i++) canvas.DrawRect(0, i * 60, 400, 25, paint);
            }
            else
            {
                paint.Color = SKColors.Orange;
                canvas.DrawCircle(120, 110, 80, paint);
                paint.Color = SKColors.White;
                canvas.DrawRect(250, 180, 120, 90, paint);
            }
        }
        // The format follows a lowercase .jpg ending; anything else, including .JPG, is written as
        // PNG.
        var format = fileName.EndsWith(".jpg") ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png;
        // Quality 90 affects the JPEG, so the small flare is lossy, unlike the PNG pair.
        using var data = bitmap.Encode(format, 90);
        var path = Path.Combine(folder, fileName);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }
}
