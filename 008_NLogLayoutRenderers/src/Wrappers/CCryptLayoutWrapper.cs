/*
 * Registers the "crypt" wrapper, which encrypts the text rendered by its inner layout with
 * RijndaelCrypt and outputs the result as Base64.
 */
using NLog.Config;
using System;
using System.Security.Cryptography;

namespace NLog.LayoutRenderers.Wrappers
{
    [LayoutRenderer("crypt")]
    [ThreadAgnostic]
    class CCryptLayoutWrapper: WrapperLayoutRendererBase
    {
        private Evvovik.Cryptography.RijndaelCrypt _rijndaelCrypt = null;

        /// <summary>
        /// Needs InitializeLayoutRenderer to have run first, and an empty rendered string makes
        /// Encrypt throw; 16 encrypted bytes come out as 24 Base64 characters.
        /// </summary>
        protected override string Transform(string text)
        {
            return System.Convert.ToBase64String(_rijndaelCrypt.Encrypt(text));
        }

        protected override void InitializeLayoutRenderer()
        {
            _rijndaelCrypt = new Evvovik.Cryptography.RijndaelCrypt();
        }

        protected override void CloseLayoutRenderer()
        {
            _rijndaelCrypt = null;
        }
    }
}
