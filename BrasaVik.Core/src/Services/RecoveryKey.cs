/*
 * Creates and reads recovery keys whose payload is 24 characters from a 32-symbol alphabet.
 * Generate draws a payload, and Format renders it as the prefix followed by six dash-separated
 * groups of four. Normalize turns user-typed text back into the bare payload, and TryNormalize
 * reports failure as false instead of throwing.
 */
using System.Security.Cryptography;
using System.Text;

namespace BrasaVik.Core.Services;

public static class RecoveryKey
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private const string Prefix = "INKS";
    private const int GroupCount = 6;
    private const int GroupSize = 4;

    public const int PayloadLength = 24;

    public static string Generate()
    {
        var buf = new char[PayloadLength];
        for (var i = 0; i < PayloadLength; i++)
            buf[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        return Format(new string(buf));
    }

    public static string Format(string payload)
    {
        if (payload == null) throw new ArgumentNullException(nameof(payload));
        if (payload.Length != PayloadLength || payload.Any(c => !Alphabet.Contains(c)))
            throw new ArgumentException($"Recovery key payload must be exactly {PayloadLength} Crockford base32 characters.", nameof(payload));

        // Capacity is exact: 4 + 6 × (4 + 1) = 34 characters.
        var sb = new StringBuilder(Prefix, Prefix.Length + GroupCount * (GroupSize + 1));
        for (var g = 0; g < GroupCount; g++)
        {
            sb.Append('-');
            sb.Append(payload, g * GroupSize, GroupSize);
        }

        return sb.ToString();
    }

    public static string Normalize(string input)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));

        var sb = new StringBuilder(input.Length);
        foreach (var c in input)
        {
            if (c == '-' || IsStrippableSpace(c)) continue;
            sb.Append(char.ToUpperInvariant(c));
        }

        var canonical = sb.ToString();
        // A 28-character result is read as prefix plus payload, and its first four characters are
        // dropped without comparing them; 24 characters pass through as is.
        if (canonical.Length == Prefix.Length + PayloadLength)
            canonical = canonical[Prefix.Length..];

        var result = new char[canonical.Length];
        for (var i = 0; i < canonical.Length; i++)
        {
            var c = canonical[i] switch
            {
                'I' or 'L' => '1',
                'O' => '0',
                _ => canonical[i]
            };

            if (c == 'U' || !Alphabet.Contains(c))
                throw new FormatException($"Recovery key contains an invalid character: '{canonical[i]}'.");

            result[i] = c;
        }

        if (result.Length != PayloadLength)
            throw new FormatException($"Recovery key must contain {PayloadLength} characters, found {result.Length}.");

        return new string(result);
    }

    private static bool IsStrippableSpace(char c) => char.IsWhiteSpace(c) || c == '\uFEFF';

    public static bool TryNormalize(string? input, out string normalized)
    {
        normalized = string.Empty;
        // Blank input fails here, so Normalize's ArgumentNullException can't arise and only
        // FormatException needs catching.
        if (string.IsNullOrWhiteSpace(input)) return false;

        try
        {
            normalized = Normalize(input);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
