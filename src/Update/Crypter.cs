/*
 * Decodes a string of two-digit hex pairs by XOR-ing each byte with the character code of the key
 * character at the same position, repeating the key from its start when it runs out.
 */
namespace Alvedor.InfoCenter.OnPremisesBackend.Update
{
    using Microsoft.VisualBasic;
    using Microsoft.VisualBasic.CompilerServices;

    public class Crypter
    {
        public string Decrypt(string input, string key)
        {
            var keyPosition = 0;
            var result = "";
            var inputLength = input.Length;
            var pairNumber = 1;

            do
            {
                keyPosition++;
                if (keyPosition > key.Length)
                {
                    keyPosition = 1;
                }
                var keyCode = Strings.Asc(Strings.Mid(key, keyPosition, 1));
                // The loop stops after Len/2 pairs, so a trailing odd digit is ignored and empty
                // input gives "". Example: input "0303" with key "AB" gives 3^65=66 'B', then
                // 3^66=65 'A', so the result is "BA".
                if (pairNumber > Strings.Len(input) / 2)
                {
                    break;
                }
                var decodedCode = Conversions.ToByte("&H" + Strings.Mid(input, (pairNumber*2)-1, 2))
                    ^ keyCode;
                result += Strings.Chr(decodedCode);
                pairNumber++;
            } while (pairNumber <= inputLength);
            return result;
        }
    }
}
