/*
 * Tests MessageDocumentReadLog.Record against a connection factory that counts opens and points at
 * a port with no SQL Server. Origine 0 tries to log and the connection fails. Origine 5 never
 * opens one, and Record still returns null in both cases.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging.Abstractions;
using Syrilio.Config;
using Syrilio.Messaggi;
using Syrilio.User;
using Xunit;

namespace Syrilio.Tests.Messaggi;

public class MessageDocumentReadLogTests
{
    /// <summary>No SQL Server listens on this port: an open reaches SQL and fails there.</summary>
    private sealed class Unreachable : IDbConnectionFactory
    {
        /// <summary>
        /// Number of Create calls, which is how the test sees whether a log write was attempted.
        /// </summary>
        public int Opens;
        public IDbConnection Create()
        {
            Opens++;
            // Connect Timeout=1 keeps the failed connection short.
            return new SqlConnection("Server=127.0.0.1,1;Database=Syrilio;User Id=t;Password=t;TrustServerCertificate=True;Connect Timeout=1");
        }
    }

    [Theory]
    [InlineData(0, 1)]
    [InlineData(5, 0)]
    public void Only_archive_documents_are_logged_and_a_failed_log_does_not_block_the_open(int origine, int opens)
    {
        var db = new Unreachable();
        var log = new MessageDocumentReadLog(db, NullLogger<MessageDocumentReadLog>.Instance);
        // Record returns null even after the connection failure, so opening the document is not
        // blocked.
        Assert.Null(log.Record(42, origine, new Utente(1, "u", "U", true, true, null)));
        Assert.Equal(opens, db.Opens);
    }
}
