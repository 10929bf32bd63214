/*
 * Holds a list of recent addresses and a branches-only marker.
 */
namespace BSPEngine
{
    public struct RecentAddressDump
    {
        public ulong[] Addresses;
        public bool BranchesOnly;
    }
}
