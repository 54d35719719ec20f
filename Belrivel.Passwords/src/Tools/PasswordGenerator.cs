using System.Security.Cryptography;

namespace Belrivel.Passwords.Tools;

public sealed record GeneratorOptions(
    int Length = 16,
    bool Upper = true, bool Lower = true, bool Digits = true, bool Symbols = true,
    bool AvoidLookAlikes = false);

/// <summary>
/// Generation that will not be the weak point. Uses the OS CSPRNG - never Random - and
/// guarantees at least one character from every class that was asked for.
/// </summary>
public static class PasswordGenerator
{
    public const int MinLength = 8;
    public const int MaxLength = 64;

    private const string Up = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    private const string Lo = "abcdefghijklmnopqrstuvwxyz";
    private const string Di = "0123456789";
    private const string Sy = "!@#$%^&*()-_=+[]{};:,.?/~";
    private const string LookAlikes = "Il1|O0o`'\";:.,"; // the glyphs people confuse when typing

    private static string Filter(string set, bool avoid) =>
        avoid ? new string(set.Where(c => !LookAlikes.Contains(c)).ToArray()) : set;

    private static List<string> Sets(GeneratorOptions o)
    {
        var sets = new List<string>();
        if (o.Upper) sets.Add(Filter(Up, o.AvoidLookAlikes));
        if (o.Lower) sets.Add(Filter(Lo, o.AvoidLookAlikes));
        if (o.Digits) sets.Add(Filter(Di, o.AvoidLookAlikes));
        if (o.Symbols) sets.Add(Filter(Sy, o.AvoidLookAlikes));
        // If no class is selected, lower-case letters are used.
        if (sets.Count == 0) sets.Add(Filter(Lo, o.AvoidLookAlikes)); // never produce nothing
        // A set filtered down to nothing is removed, because GetInt32(0) would throw.
        return sets.Where(s => s.Length > 0).ToList();
    }

    public static string Generate(GeneratorOptions o)
    {
        // For example, a length of 4 becomes 8 and a length of 100 becomes 64.
        int length = Math.Clamp(o.Length, MinLength, MaxLength);
        var sets = Sets(o);
        var pool = string.Concat(sets);
        var chars = new char[length];

        int i = 0;
        // There are at most four sets and the minimum length is 8, so every selected class always
        // gets its one guaranteed character.
        foreach (var set in sets)
            if (i < length) chars[i++] = set[RandomNumberGenerator.GetInt32(set.Length)];
        while (i < length) chars[i++] = pool[RandomNumberGenerator.GetInt32(pool.Length)];

        // Fisher-Yates with a uniform source, so the guaranteed characters are not sorted
        // into the first few positions and predictable from there.
        for (int j = length - 1; j > 0; j--)
        {
            // k is drawn from 0 to j inclusive. Drawing from 0 to j-1 would bias the permutation.
            int k = RandomNumberGenerator.GetInt32(j + 1);
            (chars[j], chars[k]) = (chars[k], chars[j]);
        }
        return new string(chars);
    }

    /// <summary>log2 of the alphabet size times the length - the honest entropy figure.</summary>
    public static double EntropyBits(GeneratorOptions o)
    {
        // With all four classes and no filtering, the pool is 26+26+10+25 = 87 characters. At
        // length 16 that gives about 16 × 6.44 ≈ 103 bits, which is rated "Very strong".
        int pool = Sets(o).Sum(s => s.Length);
        int length = Math.Clamp(o.Length, MinLength, MaxLength);
        return length * Math.Log2(Math.Max(2, pool));
    }

    public static string StrengthLabel(double bits) =>
        bits < 40 ? "Weak" : bits < 60 ? "Fair" : bits < 80 ? "Strong" : "Very strong";
}
