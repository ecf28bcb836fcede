/*
 * Checks two standalone parts of the module: compressing a GUID into 22 characters, with the
 * all-zero, all-ones and mixed byte cases, and the localized text lookup with its fallbacks.
 */
using Autodesk.Revit.ApplicationServices;
using WelmeRex;

namespace Tests;

public class ReglesTests
{
    [Theory]
    [InlineData("00000000-0000-0000-0000-000000000000", "0000000000000000000000")]
    [InlineData("ffffffff-ffff-ffff-ffff-ffffffffffff", "3$$$$$$$$$$$$$$$$$$$$$")]
    // Octet 0 sur deux chiffres, puis les octets 1 a 3 sur quatre : 0x000001 -> "0001".
    [InlineData("01000001-0000-0000-0000-000000000000", "0100010000000000000000")]
    public void Le_guid_se_compresse_en_22_caracteres(string guid, string attendu)
    {
        Assert.Equal(attendu, BrinovioIfcGuid.Compresser(Guid.Parse(guid)));
    }

    [Fact]
    public void Les_textes_suivent_la_langue_et_retombent_sur_la_cle_ou_l_anglais()
    {
        // Textes.Langue is static state shared across tests, so the finally block puts English
        // back even when an assertion fails.
        try
        {
            Textes.Choisir(LanguageType.French);
            Assert.Equal("Aucune maquette ouverte.", Textes.T("sans_maquette"));
            Assert.Equal("L'export a échoué : disque plein", Textes.T("export_echec", "disque plein"));
            // An unknown key returns the key itself, and extra arguments are ignored.
            Assert.Equal("cle_inconnue", Textes.T("cle_inconnue", 3));
            // An unrecognised language value such as FR gives the English text.
            Textes.Langue = "FR";
            Assert.Equal("No model is open.", Textes.T("sans_maquette"));
            // Choisir with LanguageType.Unknown resets Langue to en.
            Textes.Choisir(LanguageType.Unknown);
            Assert.Equal("en", Textes.Langue);
        }
        finally { Textes.Langue = "en"; }
    }
}
