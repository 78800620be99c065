/*
 * Password helper contract covering salt creation, hashing with a salt, rule checks that report an
 * error message, and byte array comparison.
 */
namespace PublisherBackend.CustomerManagement.Password;

public interface IPasswordManager
{
    byte[] CreateSalt();
    byte[] CreateHash(string password, byte[] salt);
    bool TryValidate(string password, out string error);
    bool IsEquals(byte[] left, byte[] right);
}
