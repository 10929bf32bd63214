/*
 * Declares an item that exposes its owner information and a text description.
 */
using System.Security.Cryptography;
using System.Xml.Serialization;

public interface IDescribableItem
{
    OwnerInfo Owner { get; }
    string Describe();
}
