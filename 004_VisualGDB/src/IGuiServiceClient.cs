/*
 * Contract for a GUI service client that has a name, description and identifier, attaches to and
 * detaches from a portable GUI service, and returns build tool items.
 */
using Dravidor.GUI.Portable.Services;

public interface IGuiServiceClient
{
    string DisplayName { get; }
    string Description { get; }
    string Identifier { get; }
    void Attach(PortableGUIService service);
    void Detach(PortableGUIService service);
    BuildToolItem[] GetItems(bool flag);
}
