namespace Alvedor.InfoCenter.OnPremisesBackend.Update
{
    using Microsoft.VisualBasic;
    using Microsoft.VisualBasic.CompilerServices;

    public class Crypter
    {
        public string Encrypt(string input, string salt)
        {
            var ctout = 0;
            var result = "";
            var ml = input.Length;
            var kwpct = 1;

            do
            {
                ctout++;
                if (ctout > salt.Length)
                {
                    ctout = 1;
                }
                var buf = System.Convert.ToInt64(Strings.Asc(Strings.Mid(salt, ctout, 1)));
                if (kwpct > Strings.Len(input) / 2)
                {
                    break;
                }
                var ti = System.Convert.ToInt64(Conversions.ToByte("&H" + Strings.Mid(input, (kwpct*2)-1, 2)))
                    ^ buf;
                result += Conversions.ToString(Strings.Chr(System.Convert.ToInt32(ti)));
                kwpct++;
            } while (kwpct <= ml);
            return result;
        }
    }
}
