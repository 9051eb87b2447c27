/*
 * Holds two small helpers: a product-presence check that depends only on a registry install path,
 * and a string shortener for display.
 */
using System;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Application;

namespace Ixdevia.Enterprise.OnlinePatch
{
    public static class ApplicationHelper
    {
        public static bool HaveProduct(SupportedProduct productName, IOlpRegistry registry)
        {
            if (registry == null)
                throw new ArgumentNullException("registry");

            // POS is the only product checked; any other value returns false, and a path of only
            // spaces counts as absent.
            if (productName == SupportedProduct.POS)
            {
                string installPath = registry.IxdeviaInstallationPath;
                return !string.IsNullOrEmpty(installPath) && !string.IsNullOrEmpty(installPath.Trim());
            }
            return false;
        }
                
        /// <summary>
        /// Keeps the first len characters and appends how many were cut, e.g. "abcdefgh" with len 5
        /// gives "abcde... (3)"; null or short strings are returned as they are.
        /// </summary>
        public static string Truncate(this string s, int len)
        {
            if (!string.IsNullOrEmpty(s) && s.Length > len)
            {
                return s.Substring(0, len) + "... (" + (s.Length - len) + ")";
            }
            return s;
        }        
    }
}
