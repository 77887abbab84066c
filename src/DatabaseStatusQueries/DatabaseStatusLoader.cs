/*
 * Reads facts about one named database over an open SQL Server connection into a record with
 * readonly fields. The query text changes with the server's major version. The record's
 * constructor first runs a single-row query against master.dbo.sysdatabases, joining sys.databases
 * from version 9 and the encryption-keys view from version 10. Only if the login has access does
 * it switch into that database to test db_owner and db_backupoperator membership. NULL columns
 * become false, null or Offline.
 */
using System;
using System.Data.SqlClient;
using System.Text;
using Melretro.SQLsafe.Shared;

namespace DatabaseStatusQueries
{
	internal static class DatabaseStatusLoader
	{
		#region Nested Types

		#region Enum: BackupCommand

		private enum BackupCommand
		{
			BackupDatabase = 228,
			BackupLog = 235
		}

		#endregion

		#region Class: DatabaseStatusRecord

		/// <summary>
		/// If the first query returns no row, every field keeps its default: false, null, and the
		/// enum's zero value for Status.
		/// </summary>
		private class DatabaseStatusRecord
		{
			public readonly bool HasDbAccess;
			public readonly DatabaseStatus Status;
			public readonly bool IsSimpleRecovery;
			public readonly bool IsSnapshot;
			public readonly bool IsCaseSensitive;
			public readonly string RealDatabaseName;
			public readonly string OwnerLogin;
			public readonly bool IsDbOwner;
			public readonly bool IsBackupOperator;
			public readonly bool IsDbCreator;
			public readonly string RealInstanceName;
			public readonly bool IsDistribution;
			public readonly bool IsEncrypted;

			public DatabaseStatusRecord(SqlConnection connection, string databaseName)
			{
				// ServerVersion can only be read on an open connection. Parsing it into a Version
				// lets each clause below branch on Major.
				Version sqlServerVersion = new Version(connection.ServerVersion);

				StringBuilder sqlCommand = new StringBuilder();

				#region Get Database Information

				// The column comments count from 1, but the reader uses zero-based ordinals, so
				// comment n is ordinal n-1. For example, the owner column (7) is read at ordinal
				// 6.
				sqlCommand.Append("SELECT TOP 1 ");

				// 1: case sensitive instance
				sqlCommand.Append("CAST(CASE WHEN 'a' <> 'A' THEN 1 ELSE 0 END AS BIT), ");

				//2: database name
				sqlCommand.Append("db.name AS real_database_name, ");

				// 3: has dbaccess
				sqlCommand.Append("CAST(has_dbaccess(@DATABASE_NAME) AS BIT), ");

				// 4: db is in simple recovery mode
				sqlCommand.Append(sqlServerVersion.Major >= 8
								  ? "DATABASEPROPERTYEX(@DATABASE_NAME, 'Recovery'), "
								  : "DATABASEPROPERTY(@DATABASE_NAME, 'IsTruncLog'), ");

				// 5: source database_id
				sqlCommand.Append(sqlServerVersion.Major >= 9 ? "db2.source_database_id, " : "NULL, ");

				// 6: status flags
				sqlCommand.Append("db.status, ");

				// 7: database owner
				sqlCommand.Append("suser_sname(db.sid), ");

				// 8: can create database
				sqlCommand.Append("CAST(is_srvrolemember('dbcreator') AS BIT), ");

				// 9: real instance name
				if (sqlServerVersion.Major >= 8)
				{
					sqlCommand.Append("SERVERPROPERTY('servername') AS real_instance_name, ");
				}
				else
				{
					sqlCommand.Append("NULL AS real_instance_name, ");
				}

				// 10: IsDistribution
				sqlCommand.Append("CAST(db.category & 16 as BIT) as IsDistribution, ");

				// 11: encrypted state
				sqlCommand.Append(sqlServerVersion.Major >= 10 ? "de.encryption_state " : "NULL ");

				sqlCommand.Append("FROM master.dbo.sysdatabases db WITH (NOLOCK)");
				if (sqlServerVersion.Major >= 9)
				{
					sqlCommand.AppendFormat("JOIN master.sys.databases db2 WITH (NOLOCK) ON db2.name = db.name ");
				}

				if (sqlServerVersion.Major >= 10)
				{
					sqlCommand.AppendFormat("LEFT OUTER JOIN master.sys.dm_database_encryption_keys de WITH (NOLOCK) ON db2.database_id = de.database_id ");
				}

				// get info for all databases so we can reassign unknown databases to selected instance.
				sqlCommand.Append("WHERE db.name = @DATABASE_NAME OR (has_dbaccess(@DATABASE_NAME) IS NULL AND 1 = 1)");

				using (SqlCommand command = new SqlCommand(sqlCommand.ToString(), connection))
				{
					command.CommandTimeout = SqlServerHelper.DefaultCommandTimout;
					// The database name is sent as a parameter, never spliced into this first
					// query.
					command.Parameters.AddWithValue("@DATABASE_NAME", databaseName);
					using (SqlDataReader reader = command.ExecuteReader())
					{
						if (reader.Read())
						{
							// A NULL at ordinal 2 means the second branch of the WHERE clause may
							// have matched some other database. In that case only server-wide
							// values are kept (case sensitivity, dbcreator membership, instance
							// name) and the rest get defaults.
							if (!reader.IsDBNull(2))
							{
								IsCaseSensitive = reader.GetBoolean(0);

								RealDatabaseName = !(reader.IsDBNull(1)) ? reader.GetString(1) : null;

								HasDbAccess = !(reader.IsDBNull(2))
											  ? reader.GetBoolean(2)
											  : false;

								// Before version 8, ordinal 3 is the integer IsTruncLog flag,
								// where 1 counts as simple. From version 8 it is the Recovery
								// text, trimmed and lower-cased, so "SIMPLE " gives true and
								// "FULL" gives false.
								if (sqlServerVersion.Major < 8)
								{
									IsSimpleRecovery = !(reader.IsDBNull(3))
													   ? reader.GetInt32(3) == 1
													   : false;
								}
								else
								{
									IsSimpleRecovery = !(reader.IsDBNull(3))
													   ? reader.GetString(3).Trim().ToLower().Equals("simple")
													   : false;
								}

								// Before version 9 this column is a literal NULL, so IsSnapshot is
								// always false there.
								IsSnapshot = !reader.IsDBNull(4);

								Status = !reader.IsDBNull(5)
										 ? (DatabaseStatus) reader.GetValue(5)
										 : DatabaseStatus.Offline;

								OwnerLogin = !(reader.IsDBNull(6))
											 ? reader.GetString(6)
											 : null;

								IsDbCreator = !(reader.IsDBNull(7))
											  ? reader.GetBoolean(7)
											  : false;

								// Before version 8 the instance column is NULL, so the
								// connection's DataSource is used instead.
								RealInstanceName = !(reader.IsDBNull(8))
												   ? reader.GetString(8)
												   : connection.DataSource;

								IsDistribution = !(reader.IsDBNull(9))
												 ? reader.GetBoolean(9)
												 : false;

								// Only encryption states of 2 or higher count as encrypted. Values
								// 0 and 1 give false, and so does NULL, which comes before version
								// 10 or when the LEFT JOIN finds no key row.
								IsEncrypted = !(reader.IsDBNull(10))
											  ? reader.GetInt32(10) >= 2
											  : false;
							}
							else
							{
								IsCaseSensitive = reader.GetBoolean(0);

								RealDatabaseName = null;

								HasDbAccess = false;
								IsSimpleRecovery = false;
								IsSnapshot = false;
								Status = DatabaseStatus.Offline;
								OwnerLogin = null;
								IsDbCreator = !(reader.IsDBNull(7))
											  ? reader.GetBoolean(7)
											  : false;
								RealInstanceName = !(reader.IsDBNull(8))
												   ? reader.GetString(8)
												   : connection.DataSource;
								IsDistribution = false;
								IsEncrypted = false;
							}
						}
					}
				}

				#endregion

				#region Get Database Role Membership

				// Without database access the USE statement below could not run, so both role
				// flags are just set to false.
				if (HasDbAccess)
				{
					sqlCommand.Length = 0;

					// Doubling each "]" keeps the bracketed name valid, so a]b becomes [a]]b]. The
					// USE changes the connection's current database, and that change outlasts this
					// command.
					sqlCommand.AppendFormat("USE [{0}]; ", databaseName.Replace("]", "]]"));
					sqlCommand.Append("SELECT ");
					sqlCommand.Append("CAST(is_member(N'db_owner') AS BIT), ");
					sqlCommand.Append("CAST(is_member(N'db_backupoperator') AS BIT)");

					using (SqlCommand command = new SqlCommand(sqlCommand.ToString(), connection))
					{
						command.CommandTimeout = SqlServerHelper.DefaultCommandTimout;
						using (SqlDataReader reader = command.ExecuteReader())
						{
							if (reader.Read())
							{
								IsDbOwner = !(reader.IsDBNull(0))
											? reader.GetBoolean(0)
											: false;

								IsBackupOperator = !(reader.IsDBNull(1))
												   ? reader.GetBoolean(1)
												   : false;
							}
						}
					}
				}
				else
				{
					IsDbOwner = false;
					IsBackupOperator = false;
				}

				#endregion
			}
		}

		#endregion

		#endregion
	}
}
