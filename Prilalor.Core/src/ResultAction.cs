namespace Prilalor.Core;

/// <summary>What can be done with a finished render.</summary>
internal enum ResultAction
{
    /// <summary>
    /// Each value is one follow-up that runs on a finished render.
    /// </summary>
    Upscale,
    Enhance,
    RemoveBackground,
    Extend,
    Video,
    Place,
    Linework,
}
