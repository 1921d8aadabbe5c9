using System;

namespace NavReader.Tools
{
    /// <summary>
    /// The cipher of the encrypted error-profile file. That file is a hidden resource of the
    /// original product, so nothing is decoded here: profiles are read from ErrorProfiles.txt.
    /// </summary>
    public class NavCrypto
    {
        private string _passPhrase = String.Empty;

        /// <summary>Encrypted error profiles cannot be read; this always throws.</summary>
        public byte[] Convert(byte[] data, string passPhrase)
        {
            throw new NotSupportedException("Encrypted error profiles cannot be read; supply ErrorProfiles.txt instead.");
        }

        /// <summary>Keep the default pass phrase.</summary>
        public void SetPassPhrase(string passPhrase)
        {
            _passPhrase = passPhrase;
        }
    }
}
