namespace PelveNor.Desktop.Services;

/// <summary>
/// One release's notes: its date and the same bullets in English and Russian, read in parallel
/// (PatchNotes keeps both arrays the same length). Public because WhatsNewDialog takes it.
/// </summary>
public sealed record PatchNotesEntry(string Date, string[] English, string[] Russian);
