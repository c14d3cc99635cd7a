/*
 * Checks how EmailRepository splits a search into words and escapes LIKE patterns, and that a
 * record address ending in a semicolon yields no empty suggestion.
 */
using Syrilio.Email;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Email;

public class EmailRepositoryTests
{
    [Theory]
    [InlineData("m", new string[0])]
    [InlineData("m rossi", new[] { "rossi" })]
    [InlineData("a b", new[] { "a", "b" })]
    [InlineData("1 2 3 4 5 6 7", new[] { "1", "2", "3", "4", "5", "6" })]
    public void The_search_keeps_longer_words_and_at_most_six(string query, string[] words)
        => Assert.Equal(words, EmailRepository.SearchWords(query));

    /// <summary>
    /// The pattern is wrapped in % for a contains match, and each %, _ and [ the user typed is put
    /// in brackets so that SQL Server LIKE reads it literally.
    /// </summary>
    [Fact]
    public void Wildcards_typed_by_the_user_match_literally()
        => Assert.Equal("%50[%][_][[]x%", EmailRepository.ContainsPattern("50%_[x"));

    [Fact]
    public void A_record_address_ending_in_a_semicolon_suggests_no_blank_recipient()
    {
        var db = new FakeDb().Then(FakeDb.Rows("Name,Email", ["Rossi Srl", "info@rossi.it;"]), null);
        var suggestions = new EmailRepository(db).RecordRecipients(5, 7);
        Assert.Equal(["info@rossi.it"], suggestions.Select(s => s.Email));
    }
}
