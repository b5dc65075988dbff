/*
 * Declares paired encryption and decryption that accept text or byte arrays, with every method
 * returning a string.
 */
namespace xIdentityService.Interfaces
{
    public interface IXSecurityProvider
    {
        string Encrypt(string plainText);
        string Decrypt(string cipherText);

        string EncryptFromBytes(byte[] textBytes);
        string DecryptFromBytes(byte[] cipherBytes);
    }
}
