using System;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Security.Cryptography;


namespace Cyterex.Validation
{
    public class WebValidator
    {
        public WebValidator()
        {
        }


        /// <summary>
        /// Determines whether a hostname is formatted as an IP or DNS name properly.  Remember,
        /// does not validate against DNS queries, just simple validations.
        /// </summary>
        /// <param name="hostname"></param>
        /// <returns>true/false</returns>
        public static bool IsValidHost(string hostname)
        {
            // This checks shape only: four dot-separated groups of one to three digits.
            Regex rxv4 = new Regex(@"^(\d{1,3})\.(\d{1,3})\.(\d{1,3})\.(\d{1,3})$");
            // This accepts full, "::"-compressed and IPv4-suffixed IPv6 forms, without zone or
            // prefix suffixes.
            Regex rxv6 = new Regex(@"^((([0-9A-Fa-f]{1,4}:){7}([0-9A-Fa-f]{1,4}|:))|(([0-9A-Fa-f]{1,4}:){6}(:[0-9A-Fa-f]{1,4}|((25[0-5]|2[0-4]\d|[01]?\d{1,2})(\.(25[0-5]|2[0-4]\d|[01]?\d{1,2})){3})|:))|(([0-9A-Fa-f]{1,4}:){5}(((:[0-9A-Fa-f]{1,4}){1,2})|:((25[0-5]|2[0-4]\d|[01]?\d{1,2})(\.(25[0-5]|2[0-4]\d|[01]?\d{1,2})){3})|:))|(([0-9A-Fa-f]{1,4}:){4}(((:[0-9A-Fa-f]{1,4}){1,3})|((:[0-9A-Fa-f]{1,4})?:((25[0-5]|2[0-4]\d|[01]?\d{1,2})(\.(25[0-5]|2[0-4]\d|[01]?\d{1,2})){3}))|:))|(([0-9A-Fa-f]{1,4}:){3}(((:[0-9A-Fa-f]{1,4}){1,4})|((:[0-9A-Fa-f]{1,4}){0,2}:((25[0-5]|2[0-4]\d|[01]?\d{1,2})(\.(25[0-5]|2[0-4]\d|[01]?\d{1,2})){3}))|:))|(([0-9A-Fa-f]{1,4}:){2}(((:[0-9A-Fa-f]{1,4}){1,5})|((:[0-9A-Fa-f]{1,4}){0,3}:((25[0-5]|2[0-4]\d|[01]?\d{1,2})(\.(25[0-5]|2[0-4]\d|[01]?\d{1,2})){3}))|:))|(([0-9A-Fa-f]{1,4}:){1}(((:[0-9A-Fa-f]{1,4}){1,6})|((:[0-9A-Fa-f]{1,4}){0,4}:((25[0-5]|2[0-4]\d|[01]?\d{1,2})(\.(25[0-5]|2[0-4]\d|[01]?\d{1,2})){3}))|:))|(:(((:[0-9A-Fa-f]{1,4}){1,7})|((:[0-9A-Fa-f]{1,4}){0,5}:((25[0-5]|2[0-4]\d|[01]?\d{1,2})(\.(25[0-5]|2[0-4]\d|[01]?\d{1,2})){3}))|:)))$");

            // Dot-separated labels of letters, digits and inner hyphens; the last one starts with a
            // letter, so a short run of numbers such as "192.0.2" is not taken for a name.
            Regex rxdns = new Regex(@"^([A-Za-z0-9]([A-Za-z0-9\-]*[A-Za-z0-9])?\.)*[A-Za-z]([A-Za-z0-9\-]*[A-Za-z0-9])?$");

            // A null hostname makes Regex.IsMatch throw ArgumentNullException.
            return rxv4.IsMatch(hostname) || rxv6.IsMatch(hostname) || rxdns.IsMatch(hostname);
        }

        /// <summary>
        /// Determines whether a username contains invalid characters.
        /// </summary>
        /// <param name="username"></param>
        /// <returns>true/false</returns>
        public static bool IsValidUsername(string username)
        {
            // At least one character is required, drawn only from ASCII letters, digits, '_', '.'
            // and '-'. An empty string fails.
            Regex rx = new Regex(@"^[A-Za-z0-9_\.\-]{1,}$");

            return rx.IsMatch(username);
        }

        /// <summary>
        /// Determines whether a domain contains invalid characters.
        /// </summary>
        /// <param name="domain"></param>
        /// <returns>true/false</returns>
        public static bool IsValidDomain(string domain)
        {
            // This is the same character set as IsValidUsername, and dot placement is not checked,
            // so "." or "a..b" passes.
            Regex rx = new Regex(@"^[A-Za-z0-9_\.\-]{1,}$");

            return rx.IsMatch(domain);
        }


        /// <summary>
        /// Determines whether or not a given email address contains only allowed characters
        /// </summary>
        /// <param name="email"></param>
        /// <returns>true/false</returns>
        public static bool IsValidEmailAddress(string email)
        {
            // There is exactly one '@'. The local part allows the listed symbols, and the domain
            // part uses the IsValidDomain set.
            Regex rx = new Regex(@"^[A-Za-z0-9_\!\#\$\%\&\'\*\+\/\=\?\^\`\{\|\}\~\.\-]{1,}@[A-Za-z0-9_\.\-]{1,}$");

            return rx.IsMatch(email);
        }


        /// <summary>
        /// Check to see if a string is a positive integer (e.g.- 1, 2...)
        /// </summary>
        /// <param name="number"></param>
        /// <returns>true/false</returns>
        public static bool IsPositiveInteger(string number)
        {
            Regex rx1 = new Regex(@"^0$");
            // One leading zero is allowed: "01" passes, "001" fails. Signs, spaces and decimals
            // fail. Length is not bounded, so values past Int32 range still pass.
            Regex rx2 = new Regex(@"^(0){0,1}[1-9]{1,}[0-9]{0,}$");
            return !rx1.IsMatch(number) && rx2.IsMatch(number);
        }


        /// <summary>
        /// Password check; currently every password is accepted.
        /// </summary>
        /// <param name="password"></param>
        /// <returns>Boolean</returns>
        public static bool IsValidPassword(string password)
        {
            // This always returns true, including for null and empty strings.
            return true;
        }
    }

}
