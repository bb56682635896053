using Prilalor.Core.Catalog;

namespace Prilalor.Core;

/// <summary>What the panel knows besides the request: sign-in, starting, the catalog, the price and the running renders.</summary>
internal sealed record PanelRenderContext(bool SignedIn, bool SigningIn = false, bool Starting = false, RenderCatalog? Catalog = null, bool PriceLoading = false, string? PriceProblem = null, int? PriceOverride = null, int Running = 0, int Slots = 1);
