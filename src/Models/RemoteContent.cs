/*
 * Describes remote messages and home-page slides as records whose properties map to snake_case
 * JSON keys, with one record holding both lists. Messages also derive display text: a kind label,
 * a local-time date and a fallback action caption.
 */
using System.Text.Json.Serialization;

namespace MA2Workbench.Models;

public sealed record RemoteMessage(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("body")] string Body,
    [property: JsonPropertyName("action_text")] string ActionText,
    [property: JsonPropertyName("action_url")] string ActionUrl,
    [property: JsonPropertyName("active")] bool Active,
    [property: JsonPropertyName("published_at")] DateTimeOffset PublishedAt)
{
    /// <summary>
    /// Only the exact, case-sensitive kind "update" gets the update label; any other value is shown
    /// as an official message.
    /// </summary>
    public string KindLabel => Kind == "update" ? "版本更新" : "官方消息";
    /// <summary>
    /// Converts to the machine's current time zone before formatting, so the same message can show
    /// different times on different machines.
    /// </summary>
    public string PublishedText => PublishedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
    public string ActionLabel => string.IsNullOrWhiteSpace(ActionText) ? "查看详情" : ActionText;
    /// <summary>
    /// True only for an absolute URL with the https scheme; http, relative or empty links give
    /// false.
    /// </summary>
    public bool HasAction => Uri.TryCreate(ActionUrl, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps;
}

public sealed record HomeSlide(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("kicker")] string Kicker,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("subtitle")] string Subtitle,
    [property: JsonPropertyName("image_url")] string ImageUrl,
    [property: JsonPropertyName("active")] bool Active);

public sealed record RemoteContent(
    [property: JsonPropertyName("messages")] IReadOnlyList<RemoteMessage> Messages,
    [property: JsonPropertyName("slides")] IReadOnlyList<HomeSlide> Slides);
