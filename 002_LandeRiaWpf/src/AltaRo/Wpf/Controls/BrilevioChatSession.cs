using System.Collections.ObjectModel;

namespace AltaRo.Wpf.Controls;

/// <summary>
/// One chat with a helper: the messages so far (starting with a greeting) and the function that
/// answers a question. <see cref="BrilevioChatView"/> shows it.
/// </summary>
public sealed class BrilevioChatSession
{
    /// <summary>The first message of every chat, until the host replaces it.</summary>
    public const string Greeting = "この画面について質問できます。";

    private readonly Func<string, CancellationToken, Task<BrilevioChatReply>> ask;

    public BrilevioChatSession(Func<string, CancellationToken, Task<BrilevioChatReply>> ask, string title)
    {
        this.ask = ask;
        Title = title;
        Messages.Add(new BrilevioChatMessage(false, Greeting));
    }

    /// <summary>The chat's heading.</summary>
    public string Title { get; }

    /// <summary>The messages in order; a host may replace one (for example the greeting).</summary>
    public ObservableCollection<BrilevioChatMessage> Messages { get; } = [];

    /// <summary>True while a question waits for its answer.</summary>
    public bool Busy { get; private set; }

    /// <summary>
    /// Adds the question, waits for the answer and adds it. A blank question, or one sent while
    /// another waits, is ignored and gives null.
    /// </summary>
    public async Task<BrilevioChatReply?> SendAsync(string question, CancellationToken cancellationToken = default)
    {
        if (Busy || string.IsNullOrWhiteSpace(question)) return null;
        Busy = true;
        try
        {
            var text = question.Trim();
            Messages.Add(new BrilevioChatMessage(true, text));
            var reply = await ask(text, cancellationToken).ConfigureAwait(true);
            Messages.Add(new BrilevioChatMessage(false, reply.Text, reply.Ok));
            return reply;
        }
        finally
        {
            Busy = false;
        }
    }
}

/// <summary>One message of a chat: who wrote it, the text, and whether an answer came back fine.</summary>
public sealed record BrilevioChatMessage(bool FromUser, string Text, bool Ok = true);

/// <summary>The answer to one question: whether it is a real answer, and its text.</summary>
public sealed record BrilevioChatReply(bool Ok, string Text);
