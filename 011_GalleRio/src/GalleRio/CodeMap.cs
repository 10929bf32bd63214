/*
 * Describes a code map graph API: a provider creates or returns the map window for the current
 * project, the window begins an owned transaction, and code inside a transaction finds or creates
 * nodes by unique ID and connects them with typed links. Commands get the plain transaction in
 * Invoke, and that interface has no Complete, so only the holder of the owned transaction from
 * BeginTransaction can finish it.
 */
using GalleRio.CppEngine;
using System;

namespace GalleRio
{
  public enum CodeMapLinkType
  {
    Unknown,
    Calls,
    Contains,
    InheritsFrom,
    ReferencesData,
    Overrides
  };

  public enum CodeMapNodeType
  {
    Unknown,
    Method,
    Type,
    Data
  }

  public interface ICodeMapNode
  {
    Guid LanguageID { get; set; }
    String Name { get; set; }
    String Description { get; set; }
    String IDForLocationSearches { get; set; }
    CodeMapNodeType Type { get; set; }
    string UniqueID { get; }
  }

  public interface IOwnedCodeMapTransaction : ICodeMapTransaction
  {
    void Complete();
  }

  public interface ICodeMapTransaction
  {
    ICodeMapNode[] SelectedNodes { get; }
    ICodeMapNode FindNode(String uniqueId);
    ICodeMapNode CreateNode(String uniqueId);
    void CreateLinkIfMissing(ICodeMapNode sourceNode, ICodeMapNode destNode, CodeMapLinkType linkType);
    void SetInfoText(String text);
    ICodeMapNode[] GetAllGraphNodes();
  }

  public interface ICodeMapWindow
  {
    IOwnedCodeMapTransaction BeginTransaction();
  }

  public interface ICodeMapProvider
  {
    ICodeMapWindow CreateOrGetCodeMapForCurrentProject();
    void SetEntityAtCursorLocation(string selectedEntityId);
  }

  public interface ICodeMapCommand
  {
    CodeMapNodeType[] SupportedNodeTypes { get; }
    /// <summary>
    /// Receives the current selection, so a command's label can change with which nodes are
    /// selected.
    /// </summary>
    String GetName(ICodeMapNode[] selectedNodes);
    void Invoke(ICodeMapTransaction transaction, ICodeMapProgress progress);
    void Abort();
    string ProgressOpName { get; }
  }

  public interface ICodeMapProgress
  {
    void ReportProgress(string text, double progress);
  }
  public delegate bool CodeMapGoToHandler(ICodeMapNode[] nodes);
}
