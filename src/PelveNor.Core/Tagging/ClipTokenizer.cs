/*
 * Turns text into fixed-length arrays of 77 integer token ids for a CLIP-style text encoder. The
 * constructor tries to load a vocabulary and a ranked merge list. When both load, Tokenize
 * lowercases the text, splits it with TokenPattern, merges each word's characters with ApplyBpe
 * and looks the pieces up in the vocabulary. Otherwise it falls back to hashing whole words into
 * ids. Every result gets the start and end ids and is zero-padded to full length.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PelveNor.Core.Tagging;

internal sealed class ClipTokenizer
{
    private const int MaxTokenLength = 77;

    private const int SotToken = 49406;
    internal const int EotToken = 49407;
    private const int VocabSize = 49408;

    private readonly Dictionary<string, int>? _vocab;
    private readonly List<(string left, string right)>? _merges;

    /// <summary>
    /// BPE is used only if both files exist. Any failure while loading leaves both fields null, so
    /// the instance uses SimpleTokenize instead of a half-loaded state.
    /// </summary>
    internal ClipTokenizer(string? vocabPath = null, string? mergesPath = null)
    {
        if (vocabPath != null && File.Exists(vocabPath) && mergesPath != null && File.Exists(mergesPath))
        {
            try
            {
                _vocab = LoadVocab(vocabPath);
                _merges = LoadMerges(mergesPath);
            }
            catch
            {
                _vocab = null;
                _merges = null;
            }
        }
    }

    internal int[] Tokenize(string text)
    {
        var tokens = new List<int> { SotToken };

        text = text.ToLowerInvariant().Trim();

        if (_vocab != null && _merges != null)
        {
            tokens.AddRange(BpeTokenize(text));
        }
        else
        {
            tokens.AddRange(SimpleTokenize(text));
        }

        tokens.Add(EotToken);

        // Over-long input keeps the first 76 ids, the start id among them, and appends EotToken.
        // The array is then exactly 77 long and still ends with the end id.
        if (tokens.Count > MaxTokenLength)
        {
            tokens = tokens.Take(76).Append(EotToken).ToList();
        }

        // Zero pads the tail. For example, "fog" that yields one BPE id becomes the start id, that
        // id, the end id and 74 zeros.
        while (tokens.Count < MaxTokenLength)
        {
            tokens.Add(0);
        }

        return tokens.ToArray();
    }

    internal int[][] TokenizeAll(string[] labels)
    {
        return labels.Select(Tokenize).ToArray();
    }

    private List<int> BpeTokenize(string text)
    {
        var result = new List<int>();
        foreach (Match match in TokenPattern.Matches(text))
        {
            var word = match.Value;
            // Each word becomes space-separated characters with the end-of-word marker on the last
            // one, e.g. "fog" -> "f o g</w>", the form CLIP's merges and vocabulary use.
            var chars = string.Join(" ", word.Select(c => c.ToString())) + "</w>";
            var bpeTokens = ApplyBpe(chars).Split(' ');
            foreach (var t in bpeTokens)
            {
                // Pieces that are not in the vocabulary are dropped and get no substitute id.
                if (_vocab!.TryGetValue(t, out var id))
                    result.Add(id);
            }
        }
        return result;
    }

    /// <summary>
    /// Repeatedly merges the adjacent pair with the lowest rank (its position in the merges list),
    /// taking the leftmost occurrence on ties, until no adjacent pair is listed. For example, with
    /// merges (o, g&lt;/w&gt;) and then (f, og&lt;/w&gt;), "f o g&lt;/w&gt;" becomes "f
    /// og&lt;/w&gt;" and then "fog&lt;/w&gt;". Each pass scans the whole list with IndexOf.
    /// </summary>
    private string ApplyBpe(string word)
    {
        var symbols = new List<string>(word.Split(' '));
        if (symbols.Count <= 1) return word;

        while (symbols.Count > 1)
        {
            int bestRank = -1, bestPos = -1;
            for (var i = 0; i < symbols.Count - 1; i++)
            {
                var pair = (symbols[i], symbols[i + 1]);
                var rank = _merges!.IndexOf(pair);
                if (rank >= 0 && (bestRank < 0 || rank < bestRank))
                {
                    bestRank = rank;
                    bestPos = i;
                }
            }

            if (bestPos < 0) break;

            symbols[bestPos] += symbols[bestPos + 1];
            symbols.RemoveAt(bestPos + 1);
        }

        return string.Join(" ", symbols);
    }

    private static List<int> SimpleTokenize(string text)
    {
        var words = text.Split([' '], StringSplitOptions.RemoveEmptyEntries);
        var tokens = new List<int>();
        foreach (var w in words)
        {
            var hash = StringComparer.Ordinal.GetHashCode(w);
            // Maps each word's hash to an id of 1 or more, never 0, so no word looks like padding.
            // The loop stops after 75 words to leave room for the start and end ids.
            var tokenId = (int)((uint)hash % (VocabSize - 2)) + 1;
            tokens.Add(tokenId);
            if (tokens.Count >= MaxTokenLength - 2) break;
        }
        return tokens;
    }

    private static Dictionary<string, int> LoadVocab(string path)
    {
        // The downloaded vocab.json is one JSON object mapping each token to its id.
        if (path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            return JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(path))
                   ?? throw new InvalidDataException("empty vocabulary");

        // A non-JSON file is read as one token per line, with the line index as its id. A repeated
        // line keeps the later index.
        var vocab = new Dictionary<string, int>();
        var id = 0;
        foreach (var line in File.ReadLines(path))
        {
            vocab[line.Trim()] = id++;
        }
        return vocab;
    }

    private static List<(string, string)> LoadMerges(string path)
    {
        // The first line is skipped as a header and blank lines are ignored. Line order sets the
        // merge rank. A line with no space throws, and the constructor catches that.
        return File.ReadLines(path)
            .Skip(1)
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .Select(l =>
            {
                var parts = l.Split(' ');
                return (parts[0], parts[1]);
            })
            .ToList();
    }

    /// <summary>
    /// Matches English contraction suffixes, runs of letters, single digits, or runs of other
    /// non-space symbols. Whitespace never becomes a token.
    /// </summary>
    private static readonly Regex TokenPattern = new(
        @"'s|'t|'re|'ve|'m|'ll|'d|[\p{L}]+|[\p{N}]|[^\s\p{L}\p{N}]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
