/*
 * Derives a repeatable password-like string from a customer id. It hashes the id plus a salt with
 * MD5, Base64-encodes the hash and keeps only characters that match the pattern. It then appends
 * characters until the result has an uppercase letter, a lowercase letter and a digit, and pads it
 * to at least 8 characters.
 */
using MediatR;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace PublisherBackend.CustomerManagement.PelvoTo.GeneratePasswordFromCustomerId;

using Contracts = PublisherBackend.CustomerManagement.Contracts.PelvoTo.GeneratePasswordFromCustomerId;

/// <summary>
/// Handle Контракта <see cref="Contracts.Command"/>.
/// </summary>
public class CommandHandler: IRequestHandler<Contracts.Command, Contracts.ResultElement>
{
    private const string Salt = "SALT_PLACEHOLDER";
    /// <summary>
    /// Among Base64 characters, this drops only '+', '/' and '='.
    /// </summary>
    private const string CharactersPattern = "^[0-9A-z]$";

    /// <inheritdoc />
    public Task<Contracts.ResultElement> Handle(Contracts.Command request, CancellationToken cancellationToken)
    {
        // The id and salt are encoded as UTF-16 bytes, so the same id always gives the same hash.
        var dataBytes = Encoding.Unicode.GetBytes(request.CustomerId + Salt);
        
        // MD5 returns 16 bytes, which Base64 turns into 24 characters ending in "=="; after
        // filtering, at most 22 remain.
        var result = Convert.ToBase64String(MD5.HashData(dataBytes))
                                            .Where(x => Regex.IsMatch(x.ToString(), CharactersPattern))
                                            .ToArray();

        if (!Regex.IsMatch(result, "[A-Z]"))
        {
            // With no uppercase letter, the first lowercase letter is upper-cased and appended, or
            // 'A' when there is none.
            var foundChar = result.FirstOrDefault(x => x is >= 'a' and <= 'z');
            var symbolToPaste = foundChar == default ? 'A' : char.ToUpper(foundChar);

            result = result.Append(symbolToPaste).ToArray();
        }

        if (!Regex.IsMatch(result, "[a-z]"))
        {
            var foundChar = result.FirstOrDefault(x => x is >= 'A' and <= 'Z');
            var symbolToPaste = foundChar == default ? 'a' : char.ToLower(foundChar);
            
            result = result.Append(symbolToPaste).ToArray();
        }

        if (!Regex.IsMatch(result, "[0-9]"))
        {
            // With no digit, the first digit of the first character's code is appended, e.g. 'k'
            // (107) appends '1'.
            var symbolToPaste = ((int)result.First()).ToString().FirstOrDefault();
            result = result.Append(symbolToPaste).ToArray();
        }

        var iterationStep = 0;
        // Padding walks the string from the start and appends the first digit of each character's
        // code plus one: 'B' (66) becomes 67, which appends '6'.
        while (result.Length < 8)
        {
            var updatedSymbols = (result[iterationStep] + 1).ToString().FirstOrDefault();
            result = result.Append(updatedSymbols).ToArray();
            iterationStep++;
        }
        
        return Task.FromResult(new Contracts.ResultElement(string.Join("", result)));
    }
}
