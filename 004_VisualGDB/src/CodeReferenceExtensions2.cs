using System;

/// <summary>
/// Extensions for code references.
/// </summary>
public static class CodeReferenceExtensions2
{
		/// <summary>
        /// Returns the absolute address of a code reference, computed from the base
        /// location of the shard it is linked to.
        /// </summary>
        /// <param name="cr"></param>
        /// <returns></returns>
        public static ulong GetAddress(this CodeReference cr)
        {
            // A null reference and an unlinked one both end in the same exception.
            var base_shard = cr?.BaseShard;
            if (base_shard == null) throw new Exception("The code reference has not been linked to a shard");
            // Unchecked ulong addition, so a sum past the maximum wraps around instead of
            // throwing.
            return (base_shard.GetBaseLocation() + cr.Offset);
        }
}
