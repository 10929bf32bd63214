using System.Security.Cryptography;

/// <summary>
/// The seat challenge that the activation server receives (SeatID): the machine fingerprint,
/// keyed with the product's seed.
/// </summary>
class ChallengeCipher
{
    readonly byte[] _Seed;
    readonly byte[] _Fingerprint;

    public ChallengeCipher(byte[] seed, byte[] fingerprint)
    {
        _Seed = seed;
        _Fingerprint = fingerprint;
    }

    public byte[] h()
    {
        using (var hmac = new HMACSHA1(_Seed))
            return hmac.ComputeHash(_Fingerprint);
    }
}
