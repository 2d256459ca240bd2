namespace Melvator.Util
{
	using System.Net;

	/// <summary>
	/// Network byte order helpers.
	/// </summary>
	public static class NetUtil
	{
		/// <summary>
		/// Converts a big-endian (network order) value to this machine's order.
		/// </summary>
		public static short NetworkToHostOrder(short value)
		{
			return IPAddress.NetworkToHostOrder(value);
		}
	}
}
