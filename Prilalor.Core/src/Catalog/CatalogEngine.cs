namespace Prilalor.Core.Catalog;

/// <summary>One render engine as the API describes it.</summary>
internal sealed record CatalogEngine(
    string Id,
    string Name,
    int Credits,
    bool IsDefault,
    bool Available,
    int MaxReferences)
{
    /// <summary>
    /// For example, an engine named "Fast" gets the credits text of its cost added after a middle
    /// dot.
    /// </summary>
    public string Label => Name + " · " + CreditsText.Of(Credits);
}
