namespace Prilalor.Core.Catalog;

/// <summary>
/// What a setting point accepts — one of the API's options, carrying its
/// own sentence.
/// </summary>
internal sealed record SettingValue(string Value, string Label);
