/*
 * Checks file-upload nodes against limits read from the node's definition: the number of files
 * and, for each file, an allowed content type and a size cap. Nodes of other types skip the rule.
 */
using System.Collections.Immutable;
using FluentValidation;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.Feedback.GetSubmissionValidationResults.Validators;

public sealed class FilesInputValidator : AbstractValidator<FeedbackNodeWithValues>
{
    /// <summary>
    /// 7 × 1024 × 1024 = 7,340,032 bytes; a file of exactly this size passes.
    /// </summary>
    private const long MaxFileSize = 7 * 1024 * 1024;

    public FilesInputValidator()
    {
        When(x => x.Node.Type == CustomerFeedbackNodeType.Files, () =>
        {
            RuleFor(x => x.Values)
                .Must((node, values) =>
                {
                    var maxCount = node.Node.Def.Value<int?>(key: "maxCount") ?? 1;
                    // With no allowedTypes the list is empty, so every file fails the type check.
                    var allowedTypes = node.Node.Def.Value<JArray?>(key: "allowedTypes")
                                           ?.Select(x => x.Value<string>()!)
                                           .ToImmutableArray()
                                       ?? ImmutableArray<string>.Empty;

                    if (values.Count > maxCount)
                    {
                        return false;
                    }

                    foreach (IFormFile file in values)
                    {
                        var isValid = true;
                        // The content type is lowercased but the list is matched as stored, so
                        // only lowercase entries can match.
                        isValid = isValid && allowedTypes.Contains(file.ContentType.ToLowerInvariant());
                        isValid = isValid && file.Length <= MaxFileSize;

                        if (!isValid)
                        {
                            return false;
                        }
                    }

                    return true;
                })
                .WithName("files")
                .WithMessage("invalid");
        });
    }
}
