/*
 * Turns a feedback form submission into an HTML summary, a list of file attachments and two
 * extracted fields. Handle writes a heading from the section titles, then an ordered list for each
 * text-like input, then one for each receipt input, copies every uploaded file into memory, and
 * finally takes the first plain text value as the main title and the first email value.
 */
using System.Text;
using MediatR;
using Newtonsoft.Json;
using PublisherBackend.Storage.Models;
using Core.Contracts;
using System.Collections.Immutable;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace PublisherBackend.CustomerManagement.Feedback.GetContentFromSubmission;

public sealed class QueryHandler : IRequestHandler<Query, SubmissionContent>
{
    /// <summary>
    /// Inputs whose values are treated as plain strings and listed as HTML-encoded text.
    /// </summary>
    private static readonly CustomerFeedbackNodeType[] TextInputNodeTypes =
    [
        CustomerFeedbackNodeType.TextInput,
        CustomerFeedbackNodeType.MaskInput,
        CustomerFeedbackNodeType.PhoneNumberInput,
        CustomerFeedbackNodeType.LaborInspectorate,
        CustomerFeedbackNodeType.NumberInput,
        CustomerFeedbackNodeType.InputEmail
    ];
    
    public async Task<SubmissionContent> Handle(Query request, CancellationToken cancellationToken)
    {
        var contentBuilder = new StringBuilder();
        // Titles are joined in the order the sections arrive, e.g. "Form < Delivery"; a missing
        // title adds an empty piece.
        var sectionTitle = string.Join(" < ", request.Sections.Select(n => n.Node.Def.Value<string>("title")));
        // The first section's title is the form title; an empty Sections list makes First throw
        // here.
        var formTitle = request.Sections.First().Node.Def.Value<string>("title")!;

        // Because Sections cannot be empty past the previous line, the heading is skipped only
        // when there is a single section without a title.
        if (sectionTitle != string.Empty)
        {
            contentBuilder.Append("<h2>").Append(sectionTitle).Append("</h2>");
        }
        
        var textInputValues = request
            .Values
            .Where(x => TextInputNodeTypes.Contains(x.Node.Type))
            .ToImmutableArray();

        foreach (var textInputValue in textInputValues)
        {
            var nodeTitle = textInputValue.Node.Def.Value<string>("title");
            contentBuilder.Append("<h4>").Append(nodeTitle).Append("</h4>");
            contentBuilder.Append("<ol>");
            foreach (var value in textInputValue.Values)
            {
                // Values are trimmed and encoded before newlines become <br/>, so the tags survive
                // while user text stays escaped: "a<b\nc" gives "a&lt;b<br/>c".
                var textValue = System.Net.WebUtility.HtmlEncode(((string)value)
                    .Trim())
                    .Replace("\n", "<br/>");
                
                contentBuilder.Append("<li>").Append(textValue).Append("</li>");
            }
            
            contentBuilder.Append("</ol>");
        }
        
        var receiptInputValues = request
            .Values
            .Where(x => x.Node.Type == CustomerFeedbackNodeType.ReceiptsInput || x.Node.Type == CustomerFeedbackNodeType.ReceiptsInputNotRequired)
            .ToImmutableArray();

        foreach (var receiptInputValue in receiptInputValues)
        {
            var nodeTitle = receiptInputValue.Node.Def.Value<string>("title");
            contentBuilder.Append("<h4>").Append(nodeTitle).Append("</h4>");
            contentBuilder.Append("<ol>");
            foreach (var value in receiptInputValue.Values)
            {
                // Each value is a JSON receipt id with positions; JSON that deserializes to null
                // falls back to an empty id with no positions.
                var withPositions = JsonConvert.DeserializeObject<ReceiptIdWithPositions>((string)value) ??
                                    new ReceiptIdWithPositions(Guid.Empty, Array.Empty<int>());

                contentBuilder.Append("<li>Чек ")
                    .Append("<b>")
                    .Append(withPositions.ReceiptId.ToString("N").ToUpperInvariant())
                    .Append("</b>");

                // Positions are written only when the list is present and not empty, e.g. [1, 3]
                // adds ", позиции <b>1, 3</b>".
                if (withPositions.Positions?.Any() is true)
                {
                    contentBuilder.Append(", позиции ")
                        .Append("<b>")
                        .Append(string.Join(", ", withPositions.Positions))
                        .Append("</b>");
                }

                contentBuilder.Append("</li>");
            }

            contentBuilder.Append("</ol>");
        }

        var attachmentValues = request
            .Values
            .Where(x => x.Node.Type == CustomerFeedbackNodeType.AttachmentsInput)
            .ToImmutableArray();

        var attachments = new List<SubmissionContent.Attachment>();
        foreach (var attachmentValue in attachmentValues)
        {
            var fieldName = attachmentValue.Node.Def.Value<string>("title");
            foreach (var file in attachmentValue.Values)
            {
                // Each value is read as an uploaded file and copied whole into memory; the stored
                // name is prefixed with the field title, e.g. "Photo_img.png".
                var httpFile = file.As<IFormFile>();
                await using var fileMemoryStream = new MemoryStream();
                await httpFile.CopyToAsync(fileMemoryStream, cancellationToken);
                var httpFileByteArray = fileMemoryStream.ToArray();
                attachments.Add(new SubmissionContent.Attachment(
                    FileName: fieldName + "_" + httpFile.FileName, 
                    MimeType: httpFile.ContentType, 
                    Content: httpFileByteArray));
            }
        }
        
        // Null when there is no plain TextInput node; First throws if that node has no values.
        var mainTitle = textInputValues.FirstOrDefault(n => n.Node.Type == CustomerFeedbackNodeType.TextInput)
            ?.Values.Select(v => (string)v)
            .First();
        // The email is taken the same way, from the first InputEmail node.
        var email = textInputValues.FirstOrDefault(n => n.Node.Type == CustomerFeedbackNodeType.InputEmail)
            ?.Values.Select(v => (string)v)
            .First();
        return new SubmissionContent(formTitle, contentBuilder.ToString(), attachments.ToImmutableArray(), mainTitle, email);
    }
}
