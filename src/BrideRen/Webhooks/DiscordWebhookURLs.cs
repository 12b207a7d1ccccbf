/*
 * Names match DestinationFeed, but values are one lower, so integer casts misalign.
 */
namespace BrideRen.Webhooks
{
    public enum DiscordWebhookURLs
    {
        pu_kf,
        ac_kf,
        oopsies_kf
    }
}
