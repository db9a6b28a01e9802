/*
 * SHA-1 digests from the framework, as the WebSocket handshake needs them.
 */
using System.Security.Cryptography;

namespace SOLNOTEC.Support {
	public static class CPLLCSHA1 {
		public static byte[] compute(byte[] data) {
			return SHA1.HashData(data);
		}
	}
}
