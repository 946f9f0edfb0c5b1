/*
 * Accepts a value only if it is a string that System.Net.Mail.MailAddress can parse.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Net.Mail;

namespace ObnoTec.Helpers
{
    [AttributeUsage(AttributeTargets.Property)]
    public class EmailAttribute : ValidationAttribute
    {
        public override bool IsValid(object value)
        {
            // Non-string values become null and fail, as do null and empty strings, so this check
            // also rejects blank fields.
            return IsValidEmail(value as string);
        }

        public static bool IsValidEmail(string email)
        {
            try
            {
                // This will throw a FormatException if the email is invalid
                email = new MailAddress(email).Address;
            }
            catch
            {
                return false;
            }
            return true;
        }
    }
}
