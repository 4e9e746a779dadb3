using System;

namespace Shared.Ssl.Exceptions
{
    /// <summary>
    /// Exception thrown when validation of certificate fails.
    /// </summary>
    public class CertificateInvalidException : System.IO.IOException
    {
        public CertificateInvalidException(bool invalidCa)
        {
            InvalidCa = invalidCa;
        }

        /// <summary>
        /// Gets or sets if certifications authority isn't valid.
        /// </summary>
        public bool InvalidCa { get; }
    }
}
