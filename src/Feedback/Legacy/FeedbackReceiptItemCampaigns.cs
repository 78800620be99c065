/*
 * Pairs an integer index with a list of campaign codes; no logic.
 */
namespace PublisherBackend.CustomerManagement.Feedback.Legacy
{
    public class FeedbackReceiptItemCampaigns
    {
        public int Index { get; set; }

        public List<string> CampaignCodes { get; set; }
    }
}
