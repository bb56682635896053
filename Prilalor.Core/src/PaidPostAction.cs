using System;
using System.Threading;
using System.Threading.Tasks;
using Prilalor.Core.Mcp;

namespace Prilalor.Core
{
    /// <summary>A post action priced from prilalor's post price card, by its tool name.</summary>
    internal abstract class PaidPostAction : PressAction
    {
        /// <summary>The MCP tool name, as the price card names it.</summary>
        public abstract string Tool { get; }

        /// <summary>Whether only a paid plan may run this action.</summary>
        public abstract bool PaidOnly { get; }

        /// <summary>
        /// Every post action reports this engine name for the price shown before charging.
        /// </summary>
        public override string Engine => "v4.5 Ultra";

        /// <summary>
        /// One price key per tool, so each post action's price is looked up separately from renders
        /// and from the other actions.
        /// </summary>
        public override string PriceKey => "post|" + Tool;

        public override async Task<Price> PriceAsync(PrilalorApi api, CancellationToken ct)
        {
            var prices = await api.PostPricesAsync(ct).ConfigureAwait(false);
            // A price card without this tool is refused rather than priced at zero, so nothing is
            // started without a known cost.
            var credits = prices.Of(Tool) ?? throw new PrilalorException(
                "prilalor did not say what " + Verb + " costs. Try again.", "BAD_RESPONSE");
            // The engine comes from the price card, not the Engine property.
            return new Price(prices.Engine, credits);
        }

        /// <summary>Starts the action; a refusal for want of a paid plan is said in the panel's
        /// own words.</summary>
        public sealed override async Task<ActionStart> StartAsync(PrilalorApi api, CallSource source, int confirmCredits, Guid idempotencyKey, CancellationToken ct)
        {
            // The subclasses only make the call; the plan refusal is put into panel wording here,
            // once for every action.
            try
            {
                return await CallAsync(api, source, confirmCredits, idempotencyKey, ct).ConfigureAwait(false);
            }
            catch (PrilalorException e) when (e.Code == "PLAN_REQUIRED")
            {
                // The code is kept so callers can still tell a plan refusal from other errors.
                throw new PrilalorException(PostActions.PlanText(Verb, null), e.Code);
            }
        }

        protected abstract Task<ActionStart> CallAsync(PrilalorApi api, CallSource source, int confirmCredits, Guid idempotencyKey, CancellationToken ct);
    }
}
