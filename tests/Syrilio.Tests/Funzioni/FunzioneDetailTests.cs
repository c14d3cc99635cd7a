/*
 * Shows that FunzioneDetail.FromRow hashes the editable columns only: changing HAS_COLLEGAMENTI
 * keeps the hash, changing NOTE alters it, and a null ID_TEMPLATE means the function is not from a
 * template.
 */
using Syrilio.Funzioni;
using Xunit;

namespace Syrilio.Tests.Funzioni;

public class FunzioneDetailTests
{
    static Dictionary<string, object?> Row(string note, string links) => new()
    {
        ["ID_FUNZIONE"] = 4, ["COD_FUNZIONE"] = "F1", ["DESCR_FUNZIONE"] = "Funz", ["ATTIVA"] = "Y", ["COLORE"] = 1,
        ["FORMA"] = 2, ["TEAM"] = 0, ["VISUALIZZA_MEMBRI"] = "N", ["NOTE"] = note, ["ID_TEMPLATE"] = null,
        ["HAS_COLLEGAMENTI"] = links,
    };

    [Fact]
    public void Snapshot_hash_covers_the_editable_columns_only()
    {
        var a = FunzioneDetail.FromRow(Row("n", "N"));
        Assert.Equal(a.SnapshotHash, FunzioneDetail.FromRow(Row("n", "Y")).SnapshotHash);
        Assert.NotEqual(a.SnapshotHash, FunzioneDetail.FromRow(Row("m", "N")).SnapshotHash);
        Assert.False(a.IsFromTemplate);
    }
}
