using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace GalleRio
{
  public interface IUniversalSmartTagAction
  {
    void Invoke();
    bool Enabled { get; }
    string Text { get; }
    System.Drawing.Image Image { get; }
    IUniversalSmartTagAction[] NestedActions { get; }
  }

  ///<summary>
  /// A type of smart tag that can be invalidated after the source has been modified
  ///</summary>
  public interface IUniversalSmartTag : IDisposable
  {
    /// <summary>
    /// Ephemeral tags can be invalidated once the source is edited.
    /// </summary>
    bool IsEphemeral { get; }

    IEnumerable<IUniversalSmartTagAction> Actions { get; }
  }

  /// <summary>
  /// An interface implemented by documents and allowing tags to choose between static and dynamic tag support.
  /// </summary>
  public interface IUniversalSmartTagBackend
  {
    /// <summary>
    /// The backend calls the manager's OnBackendAttached and OnBackendDetached to match these
    /// calls.
    /// </summary>
    void AttachProvider(IUniversalSmartTagManager provider);
    void DetachProvider();

    void SetStaticTags(IEnumerable<IStaticSmartTag> tags);

    void RemoveDynamicTag(IUniversalSmartTag tag);
    /// <summary>
    /// Attaches a tag to a character range given as a start offset and length.
    /// </summary>
    void AddDynamicTag(IUniversalSmartTag tag, FlatSpan span);
    /// <summary>
    /// Moves a tag to a new range, or hides it without removing it.
    /// </summary>
    void UpdateDynamicTag(IUniversalSmartTag tag, FlatSpan newSpan, bool hidden);
  }

  public interface IStaticSmartTag : IUniversalSmartTag
  {
    /// <summary>
    /// Offset and length at creation time. After edits the tag may no longer sit at this range.
    /// </summary>
    int InitialOffset { get; }
    int InitialLength { get; }
    event EventHandler TagRemoved;
  }

  /// <summary>
  /// An interface implemented by the objects managing tags. Can
  /// provide both static and dynamic tags, allowing the host to choose which one to keep.
  /// </summary>
  public interface IUniversalSmartTagManager
  {
    void OnBackendAttached(IUniversalSmartTagBackend mgr);
    void OnBackendDetached();

    void OnBackendException(Exception ex);

    void RemoveDynamicTag(IUniversalSmartTag tag);
  }

  public interface IUniversalSmartTagBackendClient
  {
    void OnBackendAvailable(IUniversalSmartTagBackend backend);
  }
}
