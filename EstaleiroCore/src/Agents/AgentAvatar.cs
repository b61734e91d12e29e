using System.Security.Cryptography;
using System.Text;

namespace Estaleiro.Core.Agents;

/// Os traços do avatar de um agente, tirados do nome normalizado ou da semente que o agente
/// guarda: tonalidade, forma, olhos, boca e acessório.
public record AvatarTraits(int Hue, int Shape, int Eyes, int Mouth, int Accessory);

public static class AgentAvatar
{
    public static AvatarTraits For(string name, string? seed)
    {
        // A seed, when present, takes priority over the name; " Ana " and "ana" give the same
        // avatar. A hash computed once is reused for every trait.
        var h = Fnv1a((seed ?? name).Trim().ToLowerInvariant());
        // Each trait mixes in its own salt, so traits vary independently. Hue falls in 0..359,
        // shapes and accessories in 0..5, eyes and mouth in 0..4.
        static int Pick(uint h, uint salt, int n) => (int)(Mix(h, salt) % (uint)n);
        return new(Pick(h, 1, 360), Pick(h, 2, 6), Pick(h, 3, 5), Pick(h, 4, 5), Pick(h, 5, 6));
    }

    /// Uma semente nova, de seis a oito caracteres aleatórios.
    public static string NewSeed() =>
        string.Create(RandomNumberGenerator.GetInt32(6, 9), "abcdefghijklmnopqrstuvwxyz0123456789",
            (span, alphabet) =>
            {
                for (var i = 0; i < span.Length; i++)
                    span[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
            });

    // FNV-1a — 32 bits, estável entre execuções.
    private static uint Fnv1a(string s)
    {
        uint h = 2166136261;
        // Hashing the UTF-8 bytes keeps the result identical across runs and platforms, unlike
        // string.GetHashCode.
        foreach (var b in Encoding.UTF8.GetBytes(s))
        {
            h ^= b;
            h *= 16777619;
        }
        return h;
    }

    private static uint Mix(uint h, uint salt)
    {
        // Overflow wraps silently in unchecked uint arithmetic, and the hash depends on that.
        h ^= salt * 2654435761;
        h ^= h >> 16;
        h *= 0x85ebca6b;
        h ^= h >> 13;
        h *= 0xc2b2ae35;
        h ^= h >> 16;
        return h;
    }
}
