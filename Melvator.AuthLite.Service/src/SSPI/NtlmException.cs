using System;
using log4net;

namespace Melvator.AuthLite.SSPI
{
	/// <summary>
	/// NTLM Exception
	/// </summary>
	class NtlmException : Exception
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="NtlmException"/> class.
		/// </summary>
		public NtlmException()
			: base()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="NtlmException"/> class.
		/// </summary>
		/// <param name="message">The message.</param>
		public NtlmException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// Keeps the underlying failure as InnerException so callers only need to catch
		/// NtlmException.
		/// </summary>
		public NtlmException(string message, Exception inner)
			: base(message, inner)
		{
		}
	}
}
