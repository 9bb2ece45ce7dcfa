// Test-only stand-in for Windows DPAPI, which does not exist on Linux. It is compiled into the
// test assembly alone, so Storage and AdminLockout run their own logic here and src/ fakes
// nothing. Protect tags the data with the entropy; Unprotect refuses data that lacks the tag, as
// DPAPI refuses data protected by another user or with other entropy.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
	private static byte[] Tag(byte[]? entropy) => SHA256.HashData([.. "DPAPI"u8, .. entropy ?? []])[..8];

	public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) =>
		[.. Tag(optionalEntropy), .. userData];

	public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope) =>
		encryptedData.Length >= 8 && encryptedData.AsSpan(0, 8).SequenceEqual(Tag(optionalEntropy))
			? encryptedData[8..]
			: throw new CryptographicException("The data was not protected for this user.");
}
