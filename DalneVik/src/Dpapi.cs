/*
 * Decrypts a byte array protected for the current Windows user by calling CryptUnprotectData
 * directly. The input is copied into unmanaged memory, the result is copied back into a managed
 * array, and both buffers are freed.
 */
using System.Runtime.InteropServices;

namespace DalneVik;

/// <summary>
/// Déchiffre la clé du compte avec l'authentification Windows de l'utilisateur connecté : la clé n'est
/// lisible que par lui, sur cette machine.
/// </summary>
internal static class Dpapi
{
    /// <summary>
    /// Laid out like the native DATA_BLOB: a byte count followed by a pointer.
    /// </summary>
    private struct Blob { public int Taille; public nint Donnees; }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref Blob entree, nint description, nint entropie, nint reserve, nint invite, int drapeaux, out Blob sortie);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint p);

    public static byte[]? Dechiffrer(byte[] donnees)
    {
        var entree = new Blob { Taille = donnees.Length, Donnees = Marshal.AllocHGlobal(donnees.Length) };
        try
        {
            Marshal.Copy(donnees, 0, entree.Donnees, donnees.Length);
            // Flag 1 forbids any prompt to the user; on failure null is returned and the caller
            // treats the key as missing.
            if (!CryptUnprotectData(ref entree, 0, 0, 0, 0, 1, out Blob sortie)) return null;
            byte[] octets = new byte[sortie.Taille];
            Marshal.Copy(sortie.Donnees, octets, 0, sortie.Taille);
            // The output buffer is allocated by the system and must be released with LocalFree.
            LocalFree(sortie.Donnees);
            return octets;
        }
        finally { Marshal.FreeHGlobal(entree.Donnees); }
    }
}
