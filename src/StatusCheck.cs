namespace DaltaNia;

/// <summary>
/// The result of one check: its name, whether it passed, and what was found.
/// </summary>
internal sealed record StatusCheck(string Name, bool Ok, string Detail);
