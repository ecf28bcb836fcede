/*
 * Encrypts and decrypts byte arrays with Windows DPAPI for the current user account. Both public
 * methods go through Appliquer. It copies the input into unmanaged memory and calls the native
 * function with prompts forbidden. It then copies the native output back through Copier and frees
 * both buffers. A failed native call yields null.
 */
using System;
using System.Runtime.InteropServices;

namespace WelmeRex;

internal static class Dpapi
{
    /// <summary>
    /// Value 1 is the DPAPI flag that forbids any prompt, so the call fails instead of showing a
    /// dialog.
    /// </summary>
    private const int SansInterface = 1;

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref Blob entree, string description, nint entropie, nint reserve, nint invite, int drapeaux, out Blob sortie);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref Blob entree, nint description, nint entropie, nint reserve, nint invite, int drapeaux, out Blob sortie);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint p);

    public static byte[] Chiffrer(byte[] clair) => Appliquer(clair, true);
    public static byte[]? Dechiffrer(byte[] chiffre) => Appliquer(chiffre, false);

    private static byte[]? Appliquer(byte[] donnees, bool chiffrer)
    {
        // The input buffer comes from AllocHGlobal and is released in the finally block on every
        // path, including a throwing copy.
        var entree = new Blob { Taille = donnees.Length, Donnees = Marshal.AllocHGlobal(donnees.Length) };
        try
        {
            Marshal.Copy(donnees, 0, entree.Donnees, donnees.Length);
            // The && short-circuits, so Copier runs only after a successful native call; it then
            // overwrites donnees with the output.
            return chiffrer
                ? (CryptProtectData(ref entree, "NorvaRia", 0, 0, 0, SansInterface, out var sortie) && Copier(sortie, out donnees) ? donnees : null)
                : (CryptUnprotectData(ref entree, 0, 0, 0, 0, SansInterface, out var claire) && Copier(claire, out donnees) ? donnees : null);
        }
        finally { Marshal.FreeHGlobal(entree.Donnees); }
    }

    /// <summary>
    /// DPAPI allocates the output, so it is freed with LocalFree after copying; the constant true
    /// lets the call sit inside the &amp;&amp; test.
    /// </summary>
    private static bool Copier(Blob b, out byte[] octets)
    {
        octets = new byte[b.Taille];
        Marshal.Copy(b.Donnees, octets, 0, b.Taille);
        LocalFree(b.Donnees);
        return true;
    }

    /// <summary>
    /// Field order mirrors the native DATA_BLOB layout, a length followed by a pointer, and must
    /// not change.
    /// </summary>
    private struct Blob { public int Taille; public nint Donnees; }
}
