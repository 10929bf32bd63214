/*
 * Two-value enum distinguishing incoming and outgoing references.
 */
namespace BSPEngine
{
    public enum VendorSampleReferenceType
    {
        IncomingReference,
        OutgoingReference
    }
}
