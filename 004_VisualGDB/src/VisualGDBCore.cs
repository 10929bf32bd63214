using System;
using System.Collections.Generic;

/// <summary>
/// Holds a set of string lists and a set of numeric limits.
/// </summary>
public class SettingsRoot
{
  /// <summary>
  /// Contains the string lists.
  /// </summary>
  public SettingsRoot.StringLists NameLists = new SettingsRoot.StringLists();

  /// <summary>
  /// Holds the call stack view's limits: at most 1000 frames, loaded 50 at a time, unless changed.
  /// </summary>
  public Limits Thresholds = new SettingsRoot.Limits();

  /// <summary>
  /// Represents a pair of string lists.
  /// </summary>
  public class StringLists
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="T:SettingsRoot.StringLists"/> class.
    /// </summary>
    public StringLists()
    {
    }

    /// <summary>
    /// Left null until assigned; the constructor does not create an empty array.
    /// </summary>
    public string[] Names;
    public string[] Tags;
  }

  public class Limits
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="SettingsRoot.Limits"/> class.
    /// </summary>
    public Limits()
    {
    }

    public int MaxStackFrames = 1000;
    public int StackFrameBatchSize = 50;
  }

  /// <summary>
  /// Initializes a new instance of the <see cref="SettingsRoot"/> class.
  /// </summary>
  public SettingsRoot()
  {
  }
}

