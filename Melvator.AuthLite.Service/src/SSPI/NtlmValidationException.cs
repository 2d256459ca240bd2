using System;
using log4net;

namespace Melvator.AuthLite.SSPI
{
	/// <summary>
	/// NTLM Validation Exception
	/// </summary>
	class NtlmValidationException : NtlmException
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="NtlmValidationException"/> class.
		/// </summary>
		public NtlmValidationException()
			: base()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="NtlmValidationException"/> class.
		/// </summary>
		/// <param name="message">The message.</param>
		public NtlmValidationException(string message)
			: base(message)
		{
		}

        /// <summary>
        /// Keeps the underlying cause as InnerException. Handlers for NtlmException also catch this
        /// type.
        /// </summary>
        public NtlmValidationException(string message, Exception inner)
            : base(message, inner)
        {
        }
	}
}
