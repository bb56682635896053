/*
 * Immutable positional records that carry account, pricing, render and download data, with value
 * equality and no logic of their own.
 */
using System;

namespace Prilalor.Core.Mcp;

internal sealed record Account(string Plan, int Credits, int DailyLimit, int UsedToday, bool WatermarkFree);

internal sealed record Price(string Engine, int Credits);

/// <summary>
/// SourceUploadId and Seed are nullable, so either can be left null.
/// </summary>
internal sealed record RenderRequest(
    string Prompt,
    string Expert,
    string Engine,
    string? SourceUploadId,
    int ConfirmCredits,
    string AspectRatio,
    int? Seed);

internal sealed record RenderResult(string RenderId, string ImageUrl, string OpenInPrilalor, int CreditsCharged);

internal sealed record RenderSummary(
    string RenderId,
    string State,
    string Prompt,
    string Expert,
    string ImageUrl,
    string ThumbnailUrl,
    DateTimeOffset? CreatedAt);

/// <summary>
/// ExpiresAt is nullable, so a link can carry no expiry time.
/// </summary>
internal sealed record DownloadLink(
    string Url,
    string Kind,
    int Count,
    string Format,
    DateTimeOffset? ExpiresAt);
