/*
 * Checks the tag map built from a document context: a tag is filled only where its data exists, so
 * a missing date leaves its tags out entirely.
 */
using Syrilio.Documenti;
using Xunit;

namespace Syrilio.Tests.Documenti;

public class DocTagResolverTests
{
    [Fact]
    public void Resolve_fills_the_revision_and_approval_tags_and_leaves_verification_tags_out_without_checks()
    {
        var tags = DocTagResolver.Resolve(new DocTagContext
        {
            NroRevisione = 3,
            CodDocumento = "PR-01",
            DataApprovazione = new DateTime(2024, 3, 5),
            UtenteApprovatore = "Rossi",
            StoricoRevisioni = new[] { new DocTagRevHistItem(2, null, "prima") },
        });

        Assert.Equal("PR-01", tags["COD_DOCUMENTO"]);
        // REV00 pads the revision to two digits, so 3 becomes "03".
        Assert.Equal("03", tags["REV00"]);
        // The full approval tag joins the approver and the date formatted dd/MM/yyyy.
        Assert.Equal("Rossi 05/03/2024", tags["APPROVAZIONE_COMPLETA"]);
        // A history item joins number, empty middle value and note with " - ", hence the double
        // space.
        Assert.Equal("2 -  - prima", tags["NOTE_COMPLETE"]);
        // With no checks the verification date tag is absent.
        Assert.False(tags.ContainsKey("DATA_VERIFICA"));
    }

    [Fact]
    public void Resolve_leaves_approval_tags_out_when_the_date_is_missing()
    {
        var tags = DocTagResolver.Resolve(new DocTagContext
        {
            UtenteApprovatore = "Rossi",
            Verifiche = new[] { new DocTagVerifica("Bianchi", new DateTime(2024, 1, 2)), new DocTagVerifica("Verdi", null) },
        });

        // An approver without a date leaves the approval user tag out.
        Assert.False(tags.ContainsKey("UTENTE_APPROVAZIONE"));
        // The date tag shows the only date present, while the user tag lists both checkers joined
        // by a comma.
        Assert.Equal("02/01/2024", tags["DATA_VERIFICA"]);
        Assert.Equal("Bianchi, Verdi", tags["UTENTE_VERIFICA"]);
    }
}
