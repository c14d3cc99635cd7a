using Syrilio.Email;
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

    [Fact]
    public void Wildcards_typed_by_the_user_match_literally()
        => Assert.Equal("%50[%][_][[]x%", EmailRepository.ContainsPattern("50%_[x"));
}
