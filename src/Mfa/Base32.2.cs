using System.Text;

namespace Syrilio.Mfa;

/// <summary>
/// Base32 RFC 4648 senza padding. È l'alfabeto col quale le app autenticatore ricevono un
/// segreto a mano: ogni carattere porta 5 bit.
/// </summary>
public static class Base32
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string Encode(byte[] data)
    {
        var buffer = 0;
        var bitCount = 0;
        // Output length is the bit count rounded up to whole characters: 20 bytes = 160 bits = 32
        // characters.
        var output = new StringBuilder((data.Length * 8 + 4) / 5);

        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            bitCount += 8;
            // The buffer keeps fewer than 5 bits after each loop, so shifting by 8 never overflows
            // an int.
            while (bitCount >= 5)
            {
                output.Append(Alphabet[(buffer >> (bitCount - 5)) & 0x1F]);
                bitCount -= 5;
            }
        }

        // Gli eventuali bit avanzati vanno a sinistra in un quintetto completato a zero.
        if (bitCount > 0)
            output.Append(Alphabet[(buffer << (5 - bitCount)) & 0x1F]);

        return output.ToString();
    }
}
