using System;
using System.Collections.Generic;
using CppProjectEngine.Interfaces;
using Microsoft.Data.Sqlite;

namespace CppLanguageService.SymbolCacheFiles
{
	/// <summary>
	/// A project's cache of the symbols that its libraries and headers declare (ProjectCodeSense's
	/// KnownDeclarationCache.dat), kept as an SQLite database: each container (a file, with the
	/// timestamp and size it had when read) and the names of the symbols it provides. An update
	/// replaces the symbols of the containers it names and is kept only when completed.
	/// </summary>
	public class SQLiteSymbolCacheFile : ISymbolCacheFile
	{
		readonly SqliteConnection _Connection;
		/// <summary>
		/// One user of the connection at a time; an update holds it from BeginUpdating until its
		/// scope is disposed (on any thread).
		/// </summary>
		readonly System.Threading.SemaphoreSlim _Sync = new System.Threading.SemaphoreSlim(1, 1);

		public SQLiteSymbolCacheFile(string path)
		{
			_Connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path }.ToString());
			_Connection.Open();
			Execute("CREATE TABLE IF NOT EXISTS Containers (Id INTEGER PRIMARY KEY, Path TEXT NOT NULL UNIQUE, Timestamp INTEGER NOT NULL, Size INTEGER NOT NULL)");
			Execute("CREATE TABLE IF NOT EXISTS Symbols (Name TEXT NOT NULL, Container INTEGER NOT NULL REFERENCES Containers(Id))");
			Execute("CREATE INDEX IF NOT EXISTS SymbolsByName ON Symbols (Name)");
		}

		void Execute(string sql)
		{
			using (var cmd = _Connection.CreateCommand())
			{
				cmd.CommandText = sql;
				cmd.ExecuteNonQuery();
			}
		}

		SymbolContainerInfo[] ReadContainers(SqliteCommand cmd)
		{
			var result = new List<SymbolContainerInfo>();
			using (var reader = cmd.ExecuteReader())
				while (reader.Read())
					result.Add(new SymbolContainerInfo { Path = reader.GetString(0), Timestamp = reader.GetInt32(1), Size = reader.GetInt64(2) });
			return result.ToArray();
		}

		public SymbolContainerInfo[] ContainedSymbols
		{
			get
			{
				_Sync.Wait();
				try
				{
					using (var cmd = _Connection.CreateCommand())
					{
						cmd.CommandText = "SELECT Path, Timestamp, Size FROM Containers";
						return ReadContainers(cmd);
					}
				}
				finally
				{
					_Sync.Release();
				}
			}
		}

		public SymbolContainerInfo[] LookupContainersProvidingSymbol(string symbol)
		{
			_Sync.Wait();
			try
			{
				using (var cmd = _Connection.CreateCommand())
				{
					cmd.CommandText = "SELECT DISTINCT c.Path, c.Timestamp, c.Size FROM Symbols s JOIN Containers c ON c.Id = s.Container WHERE s.Name = $name";
					cmd.Parameters.AddWithValue("$name", symbol ?? "");
					return ReadContainers(cmd);
				}
			}
			finally
			{
				_Sync.Release();
			}
		}

		public ISymbolCacheUpdateScope BeginUpdating()
		{
			_Sync.Wait();
			try
			{
				return new UpdateScope(this, _Connection.BeginTransaction());
			}
			catch
			{
				_Sync.Release();
				throw;
			}
		}

		/// <summary>
		/// Holds the cache (and its transaction) until disposed; what was added is kept only when
		/// Complete was called.
		/// </summary>
		class UpdateScope : ISymbolCacheUpdateScope
		{
			readonly SQLiteSymbolCacheFile _File;
			SqliteTransaction _Transaction;
			bool _Disposed;

			public UpdateScope(SQLiteSymbolCacheFile file, SqliteTransaction transaction)
			{
				_File = file;
				_Transaction = transaction;
			}

			SqliteCommand CreateCommand(string sql)
			{
				var cmd = _File._Connection.CreateCommand();
				cmd.Transaction = _Transaction;
				cmd.CommandText = sql;
				return cmd;
			}

			public void AddSymbolEntry(SymbolContainerInfo container, string[] symbols)
			{
				using (var cmd = CreateCommand("DELETE FROM Symbols WHERE Container IN (SELECT Id FROM Containers WHERE Path = $path)"))
				{
					cmd.Parameters.AddWithValue("$path", container.Path ?? "");
					cmd.ExecuteNonQuery();
				}

				long id;
				using (var cmd = CreateCommand("INSERT INTO Containers (Path, Timestamp, Size) VALUES ($path, $timestamp, $size) ON CONFLICT(Path) DO UPDATE SET Timestamp = excluded.Timestamp, Size = excluded.Size"))
				{
					cmd.Parameters.AddWithValue("$path", container.Path ?? "");
					cmd.Parameters.AddWithValue("$timestamp", container.Timestamp);
					cmd.Parameters.AddWithValue("$size", container.Size);
					cmd.ExecuteNonQuery();
				}
				using (var cmd = CreateCommand("SELECT Id FROM Containers WHERE Path = $path"))
				{
					cmd.Parameters.AddWithValue("$path", container.Path ?? "");
					id = (long)cmd.ExecuteScalar();
				}

				using (var cmd = CreateCommand("INSERT INTO Symbols (Name, Container) VALUES ($name, $container)"))
				{
					var name = cmd.Parameters.Add("$name", SqliteType.Text);
					cmd.Parameters.AddWithValue("$container", id);
					foreach (var symbol in symbols ?? new string[0])
					{
						name.Value = symbol ?? "";
						cmd.ExecuteNonQuery();
					}
				}
			}

			public void Complete()
			{
				_Transaction?.Commit();
				_Transaction?.Dispose();
				_Transaction = null;
			}

			public void Dispose()
			{
				if (_Disposed)
					return;
				_Disposed = true;
				if (_Transaction != null)
				{
					_Transaction.Rollback();
					_Transaction.Dispose();
					_Transaction = null;
				}
				_File._Sync.Release();
			}
		}

		public void Dispose()
		{
			_Connection.Dispose();
		}
	}
}
