/*
 * Tests MessaggiController with a FakeDb that answers queued results in order. The tests cover the
 * notification feed built from user options and pending copies, the download name of a forwarded
 * record document, and the checks Send makes, in order, on attachments, link modules and link
 * visibility. Dependencies a test does not reach are passed as null.
 */
using System.Net;
using Syrilio.Common;
using Syrilio.Messaggi;
using Syrilio.Tests.Support;
using Xunit;
using static Syrilio.Tests.Support.FakeDb;

namespace Syrilio.Tests.Messaggi;

public class MessaggiControllerTests
{
    /// <summary>
    /// The user holds EXECUTE on areas 10 and 14 only.
    /// </summary>
    private static Syrilio.Auth.CurrentUser User() =>
        Http.Current(Http.Context(Http.Rossi), new Privs().Grant(10, "EXECUTE").Grant(14, "EXECUTE"));

    private static MessaggioRow[] Row(int id) => [new(id, 1, "M", "O", DateTime.Today, "", false, false, 0, 0, false, false, 0)];

    [Fact]
    public void Notification_feed_reads_the_options_then_the_pending_copies()
    {
        // The three queued answers are the options row, the pending message rows, and null for the
        // last query. Notify messages is Y with max 1, discussions are N, and display time is 5
        // seconds.
        var db = new FakeDb().Then(
            Rows("NOTIFY_MESSAGES,MAX_MESSAGES,NOTIFY_DISCUSSION,MAX_CLOSED_DISCUSSION,DISCUSSION_DISPLAY_TIME", ["Y", 1, "N", 20, 5]),
            Rows("IdMessaggio,IdMittente,Mittente,Oggetto,DataMessaggio,Destinatari,Letto,Aperto,IdFileDoc,IdOrigineDoc,RichiediConferma,DiscussioneChiusa,Recipients,Opened",
                [1, 2, "Bianchi", "Ciao", DateTime.Today, "Rossi", false, false, 0, 0, false, false, 1, 0],
                [3, 2, "Bianchi", "Ancora", DateTime.Today, "Rossi", false, false, 0, 0, false, false, 1, 0]),
            null);
        var current = User();
        var controller = new MessaggiController(current, new MessaggiRepository(db, current, null!, null!, null!, null!, null!), null!, null!, null!, null!);

        var feed = controller.Notifications();

        // Only the first message survives the max of 1. Discussions are off, and the display time
        // is passed through.
        Assert.Equal((1, 0, 5), (feed.Messaggi[0].IdMessaggio, feed.Discussioni.Count, feed.DisplaySeconds));
        // Every query after the options read must select only copies not yet notified.
        Assert.All(db.Log.Skip(1), l => Assert.Contains("D.NOTIFICATO = 'N'", l.Sql));
    }

    [Theory]
    [InlineData("Offerta.pdf")]   // the web upload keeps the whole file name in the description
    [InlineData("Offerta")]
    public void A_forwarded_record_document_downloads_with_its_extension_once(string descrizione)
    {
        // The message head is answered twice, with null between, before the document row.
        var head = Rows("ID_MESSAGGIO,ID_UTENTE,ID_FILE_DOC,ID_ORIGINE_DOC", [5, 2, 40, 9]);
        var db = new FakeDb().Then(head, null, head,
            Rows("DOCUMENT,IS_COMPRESSED,NOME,EXT", [new byte[] { 1 }, "N", descrizione, ".pdf"]));
        var current = User();
        var controller = new MessaggiController(current, new MessaggiRepository(db, current, null!, null!, null!, null!, null!), null!, null!, null!, null!);

        var file = Assert.IsType<Microsoft.AspNetCore.Mvc.FileContentResult>(controller.DownloadDocument(5));

        // Whether the description already ends in ".pdf" or not, the name carries the extension
        // exactly once.
        Assert.Equal("Offerta.pdf", file.FileDownloadName);
    }

    /// <summary>
    /// Repository stub with fixed answers; a Send that gets through returns message id 77.
    /// </summary>
    private sealed class Repo(bool allowAttachments, bool visible) : MessaggiRepository(null!, null!, null!, null!, null!, null!, null!)
    {
        public override bool AllowAttachmentsInMessages() => allowAttachments;
        public override bool LinkItemVisible(int kordApp, int idItem) => visible;
        public override int Send(int userId, ComposeRequest request, bool pers1, int mainFileId, int mainFileOrigin) => 77;
    }

    /// <summary>
    /// Attachments are allowed, or absent, and pass. Attachments without permission fail on
    /// "allegati". A hidden link fails on "links". Link modules 99 and 5, outside the user's
    /// grants, fail with 403 whatever the visibility.
    /// </summary>
    [Theory]
    [InlineData(true, false, 14, true, null)]
    [InlineData(false, true, 14, true, "allegati")]
    [InlineData(false, false, 14, false, "links")]
    [InlineData(false, false, 99, true, "403")]
    [InlineData(false, false, 5, true, "403")]
    public void A_send_checks_attachments_then_each_link_module_and_visibility(bool allow, bool attach, int kord, bool visible, string? refused)
    {
        var controller = new MessaggiController(User(), new Repo(allow, visible), null!, null!, null!, null!);
        var request = new ComposeRequest("Oggetto", "Testo", [3], false, false, [new(kord, 8)],
            attach ? [new MessaggioAllegatoRequest("a.txt", "YQ==")] : null);

        var e = Record.Exception(() => Assert.Equal(77, controller.Send(request).IdMessaggio));

        // The outcome is encoded as "403" for Forbidden, the error field for other ApiExceptions,
        // and null for success.
        Assert.Equal(refused, e is ApiException a ? a.Status == HttpStatusCode.Forbidden ? "403" : a.Field : null);
    }
}
