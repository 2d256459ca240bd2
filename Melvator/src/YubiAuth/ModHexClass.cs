namespace Melvator.YubiAuth
{
	/// <summary>
	/// The kind of text <see cref="ModHex.Classify"/> finds.
	/// </summary>
	public enum ModHexClass
	{
		/// <summary>
		/// At least one character is not ModHex.
		/// </summary>
		NotModHex,

		/// <summary>
		/// Every character is ModHex, as a YubiKey types it.
		/// </summary>
		YubikeyModHex,

		/// <summary>
		/// ModHex from an OATH emulator (or RDP).
		/// </summary>
		EmulatorModHexOath,

		/// <summary>
		/// ModHex from a standard emulator.
		/// </summary>
		EmulatorModHexTwo
	}
}
