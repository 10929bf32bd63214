using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace MeldeTia.Text
{
	/// <summary>
	/// Writes a CSV file one record at a time. Auto separates with ';' where the current culture
	/// writes decimals with a comma (so that spreadsheets of that culture read the numbers), and
	/// with ',' elsewhere. A field holding the separator, a quote or a line break is quoted, with
	/// its quotes doubled.
	/// </summary>
	public class CsvWriter : IDisposable
	{
		private readonly StreamWriter _Writer;
		private readonly string _Separator;

		public CsvWriter(string path, CSVSeparatorType separator)
		{
			_Writer = new StreamWriter(path, false, Encoding.UTF8);
			switch (separator)
			{
				case CSVSeparatorType.Comma:
					_Separator = ",";
					break;
				case CSVSeparatorType.Semicolon:
					_Separator = ";";
					break;
				default:
					_Separator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == "," ? ";" : ",";
					break;
			}
		}

		/// <summary>
		/// Writes one line: the first field, then the others.
		/// </summary>
		public void WriteRecord(string firstField, IEnumerable<string> otherFields)
		{
			var fields = new[] { firstField }.Concat(otherFields ?? new string[0]);
			_Writer.WriteLine(string.Join(_Separator, fields.Select(Escape)));
		}

		private string Escape(string field)
		{
			if (field == null)
				return "";
			if (field.Contains(_Separator) || field.Contains("\"") || field.Contains("\n") || field.Contains("\r"))
				return "\"" + field.Replace("\"", "\"\"") + "\"";
			return field;
		}

		public void Dispose() => _Writer.Dispose();
	}
}
