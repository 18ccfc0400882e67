/*
 * A read-only snapshot of one asset's file, size, date and perceptual hash.
 */
namespace PelveNor.Core.Models;

public record DuplicateAsset(int Id, string FilePath, string FileName, string? ThumbnailPath, int Width, int Height,
    long FileSize, DateTime DateAdded, ulong? PerceptualHash);
