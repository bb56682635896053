namespace Prilalor.Core;

/// <summary>
/// Where a render stands, written out where the person can see it.
/// </summary>
internal enum Stage { Queued, Starting, Uploading, Rendering, Saving }
