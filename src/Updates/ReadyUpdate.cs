namespace Pulse.Core.Updates;

/// <summary>An installer that was downloaded and checked against what the server announced, and may be run.</summary>
/// <param name="Release">What the server announced, and what the file was checked against.</param>
/// <param name="Path">Where the installer is.</param>
public sealed record ReadyUpdate(Release Release, string Path);
