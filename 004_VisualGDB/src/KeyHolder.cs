using System;

/// <summary>
/// The key material of the licence exchange: n seeds the seat challenge, p takes the trial key
/// block of an activation reply. This program holds no key of the activation server, so the seed
/// is empty and no trial block can be verified.
/// </summary>
static class KeyHolder
{
    public static object n = new byte[0];

    public static readonly TrialKeyBlock p = new TrialKeyBlock();

    public class TrialKeyBlock
    {
        /// <summary>
        /// The verified block; null while none has been accepted.
        /// </summary>
        public byte[] Data { get; private set; }

        /// <summary>
        /// Takes a trial key block. Without the server's key it cannot be verified: the trial that
        /// the reply announced is ended again and the caller reports the error.
        /// </summary>
        public void g(byte[] block)
        {
            LicenseExpiry.MarkExpired();
            throw new Exception("The trial key block cannot be verified by this program");
        }
    }
}
