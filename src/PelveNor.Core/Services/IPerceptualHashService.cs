namespace PelveNor.Core.Services;

public interface IPerceptualHashService
{
    /// <summary>
    /// Computes the pHash of an image file.
    /// </summary>
    Task<ulong?> ComputeHashAsync(string filePath, CancellationToken ct = default);

    /// <summary>
    /// Hamming distance between two hashes (count of differing bits).
    /// </summary>
    int HammingDistance(ulong hash1, ulong hash2);
}
