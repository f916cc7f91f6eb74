// Stand-in for passary_platform's password generator (see Exports.cs): random characters, PINs
// and diceware phrases drawn from words.txt, a small word list shipped inside the library.
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace PassaryPlatform;

/// <summary>
/// generator.generate. Every pick uses the system's cryptographic random source. A random password
/// holds at least one character of each chosen set; ambiguous off leaves out characters that are
/// easy to misread. The reply carries the alphabet size (characters, or words for diceware) and
/// the entropy in whole bits, from which the window labels the strength.
/// </summary>
static class Generator
{
    const string Lowercase = "abcdefghijklmnopqrstuvwxyz";
    const string Uppercase = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    const string Digits = "0123456789";
    const string Symbols = "!@#$%^&*()-_=+[]{};:,.?/~";
    const string Ambiguous = "Il1O0";
    static readonly Lazy<string[]> Words = new(() =>
    {
        using var stream = typeof(Generator).Assembly.GetManifestResourceStream("words.txt")!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    });

    [ModuleInitializer]
    internal static void Register()
    {
        Engine.Operations["generator.generate"] = payload =>
        {
            var configuration = payload["configuration"] as JsonObject
                ?? throw new EngineException("'configuration' is required.");
            return (Engine.OptionalString(configuration, "candidateType") ?? "random") switch
            {
                "random" => RandomPassword(configuration),
                "pin" => Generated(PickCharacters([Digits], Length(configuration, 4, 64)), Digits.Length, null),
                "diceware" => Diceware(configuration),
                var other => throw new EngineException($"Unknown generator type '{other}'.")
            };
        };
    }

    static int Length(JsonObject configuration, int minimum, int maximum) =>
        configuration["length"]?.GetValue<int>() is { } length && length >= minimum && length <= maximum
            ? length
            : throw new EngineException($"The length must be between {minimum} and {maximum}.");

    static JsonNode RandomPassword(JsonObject configuration)
    {
        var sets = new[]
        {
            (Engine.OptionalBool(configuration, "lowercase"), Lowercase),
            (Engine.OptionalBool(configuration, "uppercase"), Uppercase),
            (Engine.OptionalBool(configuration, "numbers"), Digits),
            (Engine.OptionalBool(configuration, "symbols"), Symbols)
        }.Where(set => set.Item1)
            .Select(set => Engine.OptionalBool(configuration, "ambiguous")
                ? set.Item2
                : new string(set.Item2.Where(character => !Ambiguous.Contains(character)).ToArray()))
            .ToArray();
        if (sets.Length == 0) throw new EngineException("Choose at least one character set.");
        var password = PickCharacters(sets, Length(configuration, Math.Max(4, sets.Length), 512));
        return Generated(password, sets.Sum(set => set.Length), null);
    }

    /// <summary>One character of each set first, the rest from all of them, then shuffled.</summary>
    static string PickCharacters(string[] sets, int length)
    {
        var alphabet = string.Concat(sets);
        var characters = sets.Select(set => set[RandomNumberGenerator.GetInt32(set.Length)])
            .Concat(Enumerable.Range(0, length - sets.Length).Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]))
            .ToArray();
        RandomNumberGenerator.Shuffle(characters.AsSpan());
        return new string(characters);
    }

    static JsonNode Diceware(JsonObject configuration)
    {
        var count = configuration["dicewareWords"]?.GetValue<int>() ?? 6;
        if (count is < 3 or > 20) throw new EngineException("A diceware phrase has 3 to 20 words.");
        var words = Words.Value;
        var phrase = string.Join(Engine.OptionalString(configuration, "dicewareSeparator") ?? "-",
            Enumerable.Range(0, count).Select(_ => words[RandomNumberGenerator.GetInt32(words.Length)]));
        return Generated(phrase, words.Length, count);
    }

    /// <summary>Picks is the number of draws from the alphabet: the length, or the word count.</summary>
    static JsonNode Generated(string password, int alphabetSize, int? picks) => new JsonObject
    {
        ["password"] = password,
        ["alphabetSize"] = alphabetSize,
        ["entropyBits"] = (int)Math.Floor((picks ?? password.Length) * Math.Log2(alphabetSize))
    };
}
