// Stand-in for Windows' ProtectedData (DPAPI), compiled only into the tests, since DPAPI doesn't run on Linux:
// it encrypts with AES under a key made once a run, where DPAPI uses the Windows user's own key.
namespace System.Security.Cryptography
{
  public enum DataProtectionScope
  {
    CurrentUser,
  }

  public static class ProtectedData
  {
    private static readonly Aes Key = Aes.Create();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) => Key.EncryptCbc(userData, Key.IV);

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope) => Key.DecryptCbc(encryptedData, Key.IV);
  }
}
