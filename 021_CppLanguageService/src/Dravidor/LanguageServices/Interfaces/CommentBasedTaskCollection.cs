using System;
using System.Collections.Generic;
using System.IO;

namespace Dravidor.LanguageServices.Interfaces
{
	/// <summary>
	/// Marked serializable so instances can be passed and stored by binary or remoting
	/// serialization.
	/// </summary>
	[Serializable]
	public class CommentBasedTaskCollection
	{
		public string FilePath;
		public DateTime Timestamp;
		public bool Matched;
		/// <summary>
		/// Initialized here so an empty result has no tasks rather than null.
		/// </summary>
		public List<Task> Tasks = new List<Task>();

		/// <summary>
		/// Writes the collections after their count, so that a reader stops at their end even when
		/// the stream holds older, longer data behind them.
		/// </summary>
		public static void Serialize(CommentBasedTaskCollection[] collections, BinaryWriter writer)
		{
			writer.Write(collections.Length);
			foreach (var collection in collections)
			{
				writer.Write(collection.FilePath ?? "");
				writer.Write(collection.Timestamp.ToBinary());
				writer.Write(collection.Tasks.Count);
				foreach (var task in collection.Tasks)
				{
					writer.Write(task.Text ?? "");
					writer.Write(task.Line);
					writer.Write(task.Character);
				}
			}
			writer.Flush();
		}

		/// <summary>
		/// Reads what Serialize wrote; Matched stays false.
		/// </summary>
		public static List<CommentBasedTaskCollection> DeserializeAll(BinaryReader reader)
		{
			int count = reader.ReadInt32();
			var result = new List<CommentBasedTaskCollection>(count);
			for (int i = 0; i < count; i++)
			{
				var collection = new CommentBasedTaskCollection { FilePath = reader.ReadString(), Timestamp = DateTime.FromBinary(reader.ReadInt64()) };
				int taskCount = reader.ReadInt32();
				for (int j = 0; j < taskCount; j++)
					collection.Tasks.Add(new Task { Text = reader.ReadString(), Line = reader.ReadInt32(), Character = reader.ReadInt32() });
				result.Add(collection);
			}
			return result;
		}

		[Serializable]
		public struct Task
		{
			public string Text;
			public int Line;
			public int Character;
		}
	}
}
