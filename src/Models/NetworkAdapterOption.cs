/*
 * Selectable local address option. AddressText yields an empty string when Address is null.
 */
using System.Net;

namespace MA2Workbench.Models;

public sealed record NetworkAdapterOption(
    string Id,
    string DisplayName,
    IPAddress Address,
    string AdapterId = "",
    string AdapterName = "")
{
    public string AddressText => Address?.ToString() ?? string.Empty;
}
