using BrameLor.Wpf.ViewModels.Communication;

namespace BrameLor.Tests.Client;

public class ChatTests
{
    [Theory]
    [InlineData("@iva", 4, 0, "iva")]
    [InlineData("Привет, @", 9, 8, "")]
    [InlineData("Привет, @petrov и", 15, 8, "petrov")]
    public void An_at_sign_opening_a_word_before_the_caret_starts_a_mention(string text, int caret, int start, string filter) =>
        Assert.Equal(new ChatMentionParser.MentionSpan(start, filter), ChatMentionParser.TryGetActiveMention(text, caret));

    /// <summary>
    /// An '@' inside a word, as in an address, opens no mention, and a space typed after the name
    /// closes it.
    /// </summary>
    [Theory]
    [InlineData("@ivanov ", 8)]
    [InlineData("mail@example", 12)]
    [InlineData("без упоминаний", 5)]
    [InlineData("", 0)]
    public void A_closed_mention_an_address_or_plain_text_starts_none(string text, int caret) =>
        Assert.Null(ChatMentionParser.TryGetActiveMention(text, caret));
}
