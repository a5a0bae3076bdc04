/*
 * Streams the rows of one SQL query on a SQLite file as name/value collections, stopping after
 * pageSize rows. Each enumeration of Records opens its own connection and disposes it when
 * enumeration ends. A callback reports how the page ended: it gets the last row of a full page, or
 * null when the rows ran out.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;

namespace Garrezo.Objects.SQLiteDataHelpers
{
	public class SQLLiteReaderPage
	{
		public static int DEFAULT_PAGE_SIZE = 50000;

		private Action<NameValueCollection> _isLastRecord;
		private string _sql;
		private int _pageSize;
		private string _dbPath;

		#region Constructors

		public SQLLiteReaderPage(string databasePath, string sql, Action<NameValueCollection> foundLastRecordInPage,
			int pageSize)
		{
			_dbPath       = databasePath;
			_sql          = sql;
			_isLastRecord = foundLastRecordInPage;
			_pageSize     = pageSize;
		}

		#endregion

		public IEnumerable<NameValueCollection> Records
		{
			get
			{
				// A missing file yields nothing and never calls the callback, unlike an empty
				// result.
				if (!File.Exists(_dbPath)) yield break;

				using var command = new SQLiteCommand();
				using var connection = GenerateConnection(); // open sqlite connection
				command.CommandText = _sql;
				command.Connection = connection;
				var recordCount = 0;

				var queryTime = Stopwatch.StartNew();
				using var reader = command.ExecuteReader();
				queryTime.Stop();
				if (!reader.HasRows)
				{
					_isLastRecord(null);
					yield break;
				}

				while (reader.Read())
					if (++recordCount <= _pageSize)
					{
						// With pageSize 3, the third row goes to the callback before it is
						// yielded, and a fourth read then breaks.
						if (recordCount == _pageSize) _isLastRecord(reader.GetValues());
						yield return reader.GetValues();
					}
					else
					{
						break;
					}

				// With exactly pageSize rows in total, the callback is called twice: first with
				// the last row, then with null.
				if (recordCount <= _pageSize) _isLastRecord(null);
			}
		}

		private SQLiteConnection GenerateConnection()
		{
			var connectionString = new SQLiteConnectionStringBuilder {DataSource = _dbPath}.ToString();
			var connection       = new SQLiteConnection(connectionString);
			connection.Open();
			return connection;
		}
	}
}
