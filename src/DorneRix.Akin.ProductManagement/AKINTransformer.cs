/*
 * Turns text into one printable token and back. The launcher stamps the encoded install time in
 * the registry and decodes stored values and codes before it checks them.
 */
using System;
using System.Text;

namespace DorneRix.Akin.ProductManagement
{
    public static class AKINTransformer
    {
        /// <summary>
        /// Base64 of the UTF-8 bytes: no spaces, safe as a registry string and as one argument.
        /// </summary>
        public static string Transform(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// Undoes Transform; a null or empty value, or one not in Transform's form, gives
        /// String.Empty.
        /// </summary>
        public static string Invert(string value)
        {
            if (String.IsNullOrEmpty(value)) return String.Empty;
            try
            {
                return new UTF8Encoding(false, true).GetString(Convert.FromBase64String(value));
            }
            catch (Exception)
            {
                return String.Empty;
            }
        }
    }
}
