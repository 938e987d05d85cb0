/*
 * Carries one sponsor card's text and link, which the overlay shows and opens.
 */
namespace SpareDesktopAgent
{
    internal sealed class SponsorCreative
    {
        internal string Brand { get; set; }
        internal string Title { get; set; }
        internal string Body { get; set; }
        internal string Cta { get; set; }
        internal string Url { get; set; }
    }
}
