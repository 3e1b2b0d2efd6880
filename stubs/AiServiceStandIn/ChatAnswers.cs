// Chat answers of the AI service stand-in (see Program.cs): each answer is built from the prompt it answers.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AiServiceStandIn;

/// <summary>A chat request as the stand-in reads it: the model, and the system and the user messages, each joined.</summary>
public sealed record ChatRequest(string Model, string System, string User)
{
    /// <summary>The user messages one by one, in order.</summary>
    public IReadOnlyList<string> UserMessages { get; init; } = [User];
}

public static class ChatAnswers
{
    /// <summary>The prompts the stand-in can answer. Each answerer recognises its own prompt and returns the answer built
    /// from it, or null; the first answer wins. A new prompt gets its own answerer (its own file) added here.</summary>
    private static readonly Func<ChatRequest, string?>[] Answerers = [DesignAnswer.Answer, ScriptAnswer.Answer, ProductionAnswer.Answer];

    public static string? Answer(ChatRequest request) => Answerers.Select(x => x(request)).FirstOrDefault(x => x != null);

    /// <summary>The JSON value that follows <paramref name="marker"/> in <paramref name="text"/> (text after it ignored), or null.</summary>
    public static JsonNode? JsonAfter(string text, string marker)
    {
        var start = text.IndexOf(marker, StringComparison.Ordinal);
        if (start < 0) return null;
        var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(text[(start + marker.Length)..].TrimStart()));
        try { return JsonNode.Parse(ref reader); }
        catch (JsonException) { return null; }
    }
}
