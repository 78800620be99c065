/*
 * Holds a feedback submission; TrimStringValues normalises its text by passing each string field
 * and every campaign code through Trim. The receipt id, the receipt positions and the consent flag
 * are left untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PublisherBackend.CustomerManagement.Feedback.Legacy;

public class FeedbackRequest
{
    public string Email { get; set; }
    public string Phone { get; set; }
    public string Name { get; set; }
    public string Message { get; set; }
    public Guid? ReceiptId { get; set; }
    public int[] ReceiptPositions { get; set; }
    public string FeedbackLabel { get; set; }
    public string BrandName { get; set; }
    public List<FeedbackReceiptItemCampaigns> ReceiptItemCampaigns { get; set; }
    public List<string> ReceiptCampaignCodes { get; set; }
    public bool IsAgreeConsent { get; set; }

    public void TrimStringValues()
    {
        Email = Trim(Email);
        Phone = Trim(Phone);
        Name = Trim(Name);
        Message = Trim(Message);
        FeedbackLabel = Trim(FeedbackLabel);
        BrandName = Trim(BrandName);
        // Builds a new list of new item objects instead of editing the existing ones, and a null
        // list stays null.
        ReceiptItemCampaigns = ReceiptItemCampaigns?
            .Select(x => new FeedbackReceiptItemCampaigns
            {
                Index = x.Index,
                CampaignCodes = x.CampaignCodes.Select(Trim).ToList()
            })
            .ToList();
        ReceiptCampaignCodes = ReceiptCampaignCodes?.Select(Trim).ToList();
    }

    private string Trim(string value)
    {
        // For example, "  Ann " becomes "Ann" and "" becomes null, but "   " becomes an empty
        // string, because the emptiness check runs before trimming.
        return string.IsNullOrEmpty(value) ? null : value.Trim();
    }

    public class FullPhoneInfo
    {
        public string PhoneCode { get; set; }
        public string PhoneNumber { get; set; }
    }
}
