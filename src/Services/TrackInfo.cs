namespace IxviNix.Services;

/// <summary>An audio or subtitle track exposed to the UI.</summary>
public sealed record TrackInfo(int Id, string Name);
