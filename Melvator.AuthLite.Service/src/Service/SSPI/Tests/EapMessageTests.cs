/*
 * NUnit tests for EapMessage.TryParseIdentity. One well-formed vector must parse to the expected
 * identity string, and a null buffer must throw ArgumentNullException. Three vectors that each
 * change a few leading hex digits of the good one must make it return false.
 */
using System;
using NUnit.Framework;
using Melvator.AuthLite.SSPI;
using Melvator.YubiAuth;

namespace Melvator.AuthLite.Service.SSPI.Tests {
	[TestFixture]
	public class EapMessageTests {
		[Test]
		public void CorrectlyParsesOtp() {
			byte[] hexData = Hex.Decode("020000450163636e6e672e70686b6b6b6465687474676775676a2e6a6363647465692e696568756365686b706e686a70696a6863626e79782e7578626e646974656465642e");
			string receivedValue;
			bool parseResult = EapMessage.TryParseIdentity(hexData, out receivedValue);
			Assert.IsTrue(parseResult, "Did not correctly parse EAP message.");
			Assert.AreEqual("ccnng.phkkkdehttggugj.jccdtei.iehucehkpnhjpijhcbnyx.uxbnditeded.", receivedValue);
		}

		[Test, ExpectedException(typeof(ArgumentNullException))]
		public void ThrowsOnNullArgument() {
			string identity;
			// There is no assert; the ExpectedException attribute passes the test only if this
			// call throws ArgumentNullException.
			EapMessage.TryParseIdentity(null, out identity);
		}

		[Test]
		public void FailsOnRequestMessage() {
			// Same bytes as the parsing vector except the first byte pair.
			byte[] hexData = Hex.Decode("010000450163636e6e672e70686b6b6b6465687474676775676a2e6a6363647465692e696568756365686b706e686a70696a6863626e79782e7578626e646974656465642e");
			string receivedValue;
			bool parseResult = EapMessage.TryParseIdentity(hexData, out receivedValue);
			Assert.IsFalse(parseResult, "Should have failed parse but didn't.");
		}

		[Test]
		public void FailsOnBadLength() {
			// Same bytes as the parsing vector except one byte pair in the header.
			byte[] hexData = Hex.Decode("020000220163636e6e672e70686b6b6b6465687474676775676a2e6a6363647465692e696568756365686b706e686a70696a6863626e79782e7578626e646974656465642e");
			string receivedValue;
			bool parseResult = EapMessage.TryParseIdentity(hexData, out receivedValue);
			Assert.IsFalse(parseResult, "Should have failed parse but didn't.");
		}

		[Test]
		public void FailsOnNonIdentityMessage() {
			// Same bytes as the parsing vector except the byte pair right after the header.
			byte[] hexData = Hex.Decode("020000450263636e6e672e70686b6b6b6465687474676775676a2e6a6363647465692e696568756365686b706e686a70696a6863626e79782e7578626e646974656465642e");
			string receivedValue;
			bool parseResult = EapMessage.TryParseIdentity(hexData, out receivedValue);
			Assert.IsFalse(parseResult, "Should have failed parse but didn't.");
		}
	}
}
