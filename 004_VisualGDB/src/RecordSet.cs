using System;
using System.Collections.Generic;

/// <summary>
/// Represents a collection of named groups of key-value pairs.
/// </summary>
public class RecordSet
{
  /// <summary>
  /// Represents a single group, which has its own collection of key-value pairs.
  /// </summary>
  public class Record2
  {
    /// <summary>
    /// Stores a single key-value pair in the group.
    /// </summary>
    public struct Field2
    {
      /// <summary>
      /// Contains the key of the pair.
      /// </summary>
      public readonly string Key;

      /// <summary>
      /// Contains the value of the pair.
      /// </summary>
      public readonly string Value;

      /// <summary>
      /// Optional data associated with the pair.
      /// </summary>
      public readonly bj5 Options;

      /// <summary>
      ///  Initializes a new instance of the <see cref="RecordSet.Record2.Field2"/> struct.
      /// </summary>
      /// <param name="key">The key of the pair.</param>
      /// <param name="value">The value of the pair.</param>
      /// <param name="options">Optional data associated with the pair.</param>
      public Field2(string key, string value, bj5 options = null)
      {
        this.Key = key;
        this.Value = value;
        this.Options = options;
      }

      /// <summary>
      /// Converts the object into an INI-compatible key-value pair.
      /// </summary>
      /// <returns>An INI-compatible key-value pair.</returns>
      public override string ToString()
      {
        // A group prints as its bare name and each field as "key = value", giving the INI-like
        // form; keys or values containing " = " or line breaks are not escaped.
        return this.Key + " = " + this.Value;
      }
    }

    /// <summary>
    /// Stores the key-value pairs of the group.
    /// </summary>
    public readonly List<RecordSet.Record2.Field2> Fields = new List<RecordSet.Record2.Field2>();

    /// <summary>
    /// Contains the name of the group.
    /// </summary>
    public readonly string Name;

    /// <summary>
    /// Returns the number of key-value pairs stored in the group.
    /// </summary>
    public int FieldCount
    {
      get { return this.Fields.Count; }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="T:RecordSet.Record2"/> class.
    /// </summary>
    /// <param name="name">
    /// The name of the group.
    /// </param>
    public Record2(string name)
    {
      this.Name = name;
    }

    /// <summary>
    /// Adds a single key-value pair to the group.
    /// </summary>
    /// <param name="key">The key of the pair.</param>
    /// <param name="value">The value of the pair.</param>
    /// <param name="options">Optional data associated with the pair.</param>
    public void AddField(string key, string value, bj5 options = null)
    {
      this.Fields.Add(new RecordSet.Record2.Field2(key, value, options));
    }

    /// <summary>
    /// Returns the name of the group.
    /// </summary>
    /// <returns>The name of the group.</returns>
    public override string ToString()
    {
      return this.Name;
    }
  }

  /// <summary>
  /// Represents the collection of groups.
  /// </summary>
  public readonly List<RecordSet.Record2> Records;

  /// <summary>
  /// Initializes a new instance of the <see cref="T:RecordSet"/> class.
  /// </summary>
  /// <param name="records">The collection of groups to initialize with.</param>
  public RecordSet(List<RecordSet.Record2> records = null)
  {
    // A null argument gives an empty list, so Records is not null after construction.
    this.Records = records ?? new List<Record2>();
  }

  /// <summary>
  /// Reads the <see cref="T:RecordSet"/> object from the reader.
  /// </summary>
  /// <param name="reader">The reader to read from.</param>
  /// <returns>The deserialized <see cref="T:RecordSet"/> object.</returns>
  public static RecordSet Read(ref BinaryTagReader reader)
  {
    // The stream holds the group count, then for each group its name, its field count and that
    // many key and value strings, in the order Write emits them; reading in any other order
    // misaligns every later value.
    var count = reader.q();
    // The count read from the stream sets the initial capacity, so a negative count fails here
    // before any group is read.
    var records = new List<RecordSet.Record2>(count);
    
    for (var i = 0; i < count; i++)
    {
      var record = new RecordSet.Record2(reader.a(null));
      var fieldCount = reader.q();
      
      for (int j = 0; j < fieldCount; j++)
      {
        var key = reader.a(null);
        var value = reader.a(null);

        // Options are not part of the stream, so every field read back has null Options even if
        // the written one had some.
        record.AddField(key, value);
      }

      records.Add(record);
    }

    return new RecordSet(records);
  }

  /// <summary>
  /// Writes the <see cref="T:RecordSet"/> object into the writer.
  /// </summary>
  /// <param name="writer">The writer to write to.</param>
  public void Write(BinaryTagWriter writer)
  {
    // A null list is written as a zero count, which Read turns back into an empty list rather than
    // null.
    writer.a(this.Records?.Count ?? 0);

    // The same null fallback keeps the loop from throwing, so a null list writes only the zero
    // count.
    foreach (Record2 record in this.Records ?? new List<Record2>())
    {
      writer.n(record.Name);
      // The count goes out before the fields because Read needs it to know how many key and value
      // pairs follow.
      writer.a(record.Fields.Count);
      
      foreach (Record2.Field2 field in record.Fields)
      {
        writer.n(field.Key);
        writer.n(field.Value);
      }
    }
  }
}
