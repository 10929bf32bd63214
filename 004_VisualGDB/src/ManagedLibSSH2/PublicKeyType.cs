/*
 * Key types for SSH public-key authentication; Auto, the first member, is the enum's default
 * value.
 */
namespace ManagedLibSSH2
{
    public enum PublicKeyType
    {
        Auto,
        RSA,
        DSA
    }
}
