using System;
using System.IO;
using Newtonsoft.Json;

/// <summary>
/// Builds one JSON message (an object or a list of values) through nested scopes. Each scope
/// writes its opening bracket when created and its closing bracket when disposed, so the text is
/// complete once the outermost scope is disposed. Values are written compactly on one line; a list
/// opened with <c>indented</c> set writes itself and everything inside it indented.
/// </summary>
public class MessageBuilder
{
	readonly StringWriter _Text = new StringWriter();
	readonly JsonTextWriter _Writer;

	public MessageBuilder()
	{
		_Writer = new JsonTextWriter(_Text) { Formatting = Formatting.None };
	}

	/// <summary>Starts the message as a JSON object</summary>
	public MessageScope BeginScope() => new MessageScope(_Writer);

	public MessageScope CreateValueRangeWriter() => BeginScope();

	/// <summary>Starts the message as a JSON list of values</summary>
	public RangeWriter BeginList(bool indented) => new RangeWriter(_Writer, indented);

	public RangeWriter CreateRangeOfValues(bool indented) => BeginList(indented);

	/// <summary>The text written so far</summary>
	public string GetText()
	{
		_Writer.Flush();
		return _Text.ToString();
	}

	/// <summary>
	/// The JSON text, or null while nothing was written.
	/// </summary>
	public string TryGetSerializedJson()
	{
		var text = GetText();
		return text.Length == 0 ? null : text;
	}

	/// <summary>The message as the reply text of a tool call</summary>
	public string GetResultProducer() => TryGetSerializedJson();

	/// <summary>One JSON object; its fields are written in the order of the calls</summary>
	public class MessageScope : IDisposable
	{
		readonly JsonTextWriter _Writer;

		internal MessageScope(JsonTextWriter writer)
		{
			_Writer = writer;
			_Writer.WriteStartObject();
		}

		public void WriteResult(string name, object value)
		{
			_Writer.WritePropertyName(name);
			_Writer.WriteValue(value);
		}

		public void WriteResultClean(string name, object value) => WriteResult(name, value);

		public void Write(string name, object value) => WriteResult(name, value);

		public void AddAttribute(string name, string value) => WriteResult(name, value);

		/// <summary>Starts a list of values as the field <paramref name="name"/></summary>
		public RangeWriter CreateRangeOfValues(string name, bool indented)
		{
			_Writer.WritePropertyName(name);
			return new RangeWriter(_Writer, indented);
		}

		public void Dispose() => _Writer.WriteEndObject();
	}

	/// <summary>One JSON list; each item is an object</summary>
	public class RangeWriter : IDisposable
	{
		readonly JsonTextWriter _Writer;
		readonly Formatting _OuterFormatting;

		internal RangeWriter(JsonTextWriter writer, bool indented)
		{
			_Writer = writer;
			_OuterFormatting = writer.Formatting;
			if (indented)
				_Writer.Formatting = Formatting.Indented;
			_Writer.WriteStartArray();
		}

		public MessageScope CreateValueRange() => new MessageScope(_Writer);

		public MessageScope BeginItem() => CreateValueRange();

		public void Dispose()
		{
			_Writer.WriteEndArray();
			_Writer.Formatting = _OuterFormatting;
		}
	}
}
