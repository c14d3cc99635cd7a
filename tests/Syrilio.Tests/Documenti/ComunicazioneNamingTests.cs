/*
 * Checks the naming helper that cleans a description and builds the name of its copy.
 */
using Syrilio.Documenti;
using Xunit;

namespace Syrilio.Tests.Documenti;

public class ComunicazioneNamingTests
{
    [Fact]
    public void Descrizione_strips_forbidden_characters_and_falls_back_to_documento()
    {
        // The dot after "n" is dropped and the spaces stay.
        Assert.Equal("Verbale n 3 del 2024", ComunicazioneNaming.Descrizione("Verbale n. 3 del 2024"));
        // Every character here is removed, so the result falls back to "documento".
        Assert.Equal("documento", ComunicazioneNaming.Descrizione("./:*?"));
        // 150 characters are cut to 100.
        Assert.Equal(100, ComunicazioneNaming.Descrizione(new string('a', 150)).Length);
    }

    [Fact]
    public void Copia_moves_the_descriptions_own_extension_after_the_copy_marker()
    {
        // The description's own extension keeps its case ".PDF" and moves after " - Copia", and
        // the space before it is trimmed away.
        Assert.Equal("Rel - Copia.PDF", ComunicazioneNaming.Copia("Rel .PDF", "pdf"));
        Assert.Equal("Lettera - Copia", ComunicazioneNaming.Copia("Lettera", ".docx"));
        // A 2000-character name still ends at DescrizioneMax once the marker is added.
        Assert.Equal(ComunicazioneNaming.DescrizioneMax, ComunicazioneNaming.Copia(new string('x', 2000) + ".docx", "docx").Length);
    }
}
