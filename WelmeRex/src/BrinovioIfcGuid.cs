using System;
using Autodesk.Revit.DB;

namespace WelmeRex
{
    /// <summary>
    /// GlobalId IFC bien formé : 22 caractères du jeu ^[0-9A-Za-z_$]{22}$,
    /// soit les 128 bits du guid compressés en base 64.
    /// </summary>
    public static class BrinovioIfcGuid
    {
        /// <summary>
        /// Each character stands for 6 bits, and its position in this string is its value, so there
        /// are exactly 64 symbols.
        /// </summary>
        private const string Chiffres = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

        public static string De(Document doc, Element e)
        {
            string existant = e.get_Parameter(BuiltInParameter.IFC_GUID)?.AsString();
            // A stored IFC GUID is reused only when it has exactly 22 characters; any other value
            // gets a new one from the export id.
            if (!string.IsNullOrWhiteSpace(existant) && existant.Length == 22)
            {
                return existant;
            }
            return Compresser(ExportUtils.GetExportId(doc, e.Id));
        }

        public static string Compresser(Guid guid)
        {
            string hex = guid.ToString("N");
            // Octet 0 sur 2 chiffres ; puis 5 groupes de 3 octets sur 4 chiffres,
            // octets dans l'ordre du texte du guid.
            byte[] o = new byte[16];
            for (int i = 0; i < 16; i++)
            {
                o[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            }
            char[] sortie = new char[22];
            // 2 digits hold one byte because 64² = 4096 > 255, and 4 digits hold 3 bytes because
            // 64⁴ = 2²⁴. That gives 2 + 5 × 4 = 22 characters, for example 0xFF → "3$".
            Ecrire(o[0], 2, sortie, 0);
            for (int g = 0; g < 5; g++)
            {
                int valeur = (o[1 + 3 * g] << 16) | (o[2 + 3 * g] << 8) | o[3 + 3 * g];
                Ecrire(valeur, 4, sortie, 2 + 4 * g);
            }
            return new string(sortie);
        }

        private static void Ecrire(int n, int longueur, char[] sortie, int debut)
        {
            for (int i = longueur - 1; i >= 0; i--)
            {
                // Digits are written from the right, so the most significant comes first.
                sortie[debut + i] = Chiffres[n % 64];
                n /= 64;
            }
        }
    }
}
