using System.Net.Mail;

namespace Elvatra.Common.Validation
{
    /// <summary>
    /// A syntactic check of an email address: local part, '@', and a domain with a dot.
    /// </summary>
    public static class EmailAddressValidation
    {
        public static bool IsValidEmailAddress(string emailAddress)
        {
            if (string.IsNullOrWhiteSpace(emailAddress))
            {
                return false;
            }

            string trimmed = emailAddress.Trim();
            return MailAddress.TryCreate(trimmed, out MailAddress? address)
                && address.Address == trimmed
                && address.Host.Contains('.')
                && !address.Host.StartsWith('.') && !address.Host.EndsWith('.');
        }
    }
}
