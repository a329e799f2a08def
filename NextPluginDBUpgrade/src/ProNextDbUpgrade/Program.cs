/*
 * Upgrades a SQL Server database from a single BAK file in a folder. Main reads the command line,
 * accepts only one BAK whose name is in a fixed list, and sets the connection builder that every
 * UpgradeEngine call shares. It then runs three steps in order, each gated on the previous one.
 * Start installs helper procedures from embedded scripts and returns a temporary database name and
 * the current version. Prepare works in that temporary database against the BAK and reports the
 * target version. Migrate runs only when the two versions differ; a failed migration or an
 * unneeded upgrade restores the original from a server-side backup.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace ProNextDbUpgrade
{
	class Program
	{
		/// <summary>
		/// Progress ticker shared by all steps. It is created with no due time, so it stays silent
		/// until Change(1000, 1000) starts it before a long call. Change(Infinite, Infinite) stops
		/// it again afterwards.
		/// </summary>
		static Timer DotTimer;
		/// <summary>
		/// Exit codes: 0 means success or no upgrade needed, -1 means no BAK file, -2 means more
		/// than one BAK file, -3 means the BAK name is unsupported, -4 means migration failed, -5
		/// means prepare failed, -6 means start failed and -7 means the original could not be
		/// restored.
		/// </summary>
		static int Main(string[] args)
		{
			SqlConnectionStringBuilder initialBuilder = new SqlConnectionStringBuilder();

			string dbBAKFilePath;
			// Set when migration fails or no upgrade is needed. At the end it triggers restoring
			// the original database and dropping the temporary one.
			bool rollbackFlag = false;
			string baseFolder = @".";
			string dbUser = null;
			string dbPassword = null;
			// Every outcome of the three steps below assigns its own code, so this starting value
			// is replaced before the return.
			int retVal = -99;
			// Console.Clear throws IOException when output is redirected, so the banner is printed
			// only for an interactive console.
			if (Console.IsOutputRedirected == false)
			{
				Console.Clear();
				Console.WriteLine();
				Console.WriteLine("-------------------------");
				Console.WriteLine("  NExT Database Upgrade  ");
				Console.WriteLine("-------------------------");
				Console.WriteLine();
			}
			// Fewer than two arguments prints usage and exits with 0. With exactly four arguments
			// neither branch below matches, so the BAK folder stays "." and the third and fourth
			// arguments are ignored.
			if (args.Length < 2 || (args.Length == 1 && args[0].Contains("?")))
			{
				Console.WriteLine("Syntax:\r\n\r\n\t" + Assembly.GetExecutingAssembly().GetName().Name + ".exe <SQL-Server-Instance> <Database-Name>" +
					"\r\n\r\n\t\t\t [ { <BAK-Folder-Path> | <Database-Username> <Database-Password> <BAK-Folder-Path> } ]");
				return 0;
			}
			// Three arguments mean server, database and BAK folder, using Windows authentication.
			if (args.Length == 3)
			{
				baseFolder = args[2];
			}
			// Five arguments add a SQL login and password before the folder; their presence
			// switches the builder to SQL authentication below.
			if (args.Length == 5)
			{
				dbUser = args[2];
				dbPassword = args[3];
				baseFolder = args[4];
			}

			if (Directory.GetFiles(baseFolder, "*.BAK")?.Length < 1)
			{
				Console.WriteLine("BAK files not found");
				return -1;
			}
			if (Directory.GetFiles(baseFolder, "*.BAK")?.Length > 1)
			{
				Console.WriteLine("There must be only one BAK file in the backup folder to start upgrade");
				return -2;
			}
			// The absolute path is later passed to the prepare procedure as @DatabaseBAKFilePath,
			// so a relative folder such as "." is resolved here on the client.
			dbBAKFilePath = Path.GetFullPath(Directory.GetFiles(baseFolder, "*.BAK")[0]);
			string[] supportedDatabases = { "NEXT_OEE", "NEXT_NRG" };
			// The comparison is exact and case-sensitive. For example, "NEXT_OEE.BAK" yields
			// "NEXT_OEE" and is accepted, while "next_oee.bak" yields "next_oee" and is rejected.
			// Nothing checks that this name matches the database name argument.
			if (!supportedDatabases.Contains(Path.GetFileNameWithoutExtension(dbBAKFilePath)))
			{
				Console.WriteLine("Unsupported database backup");
				return -3;
			}

			// The callback runs on a thread-pool thread, so dots can interleave with step
			// messages.
			DotTimer = new Timer((x) => { Console.Write("."); });

			initialBuilder.DataSource = args[0];
			if (dbUser != null)
			{
				initialBuilder.IntegratedSecurity = false;
				initialBuilder.UserID = dbUser;
				initialBuilder.Password = dbPassword;
			}
			else
			{
				initialBuilder.IntegratedSecurity = true;
			}
			// This is in seconds, so an unreachable server fails each step after about five
			// seconds rather than the default.
			initialBuilder.ConnectTimeout = 5;
			initialBuilder.ApplicationName = "NExT Database Upgrade";

			// UpgradeEngine connects with this builder's server and credentials.
			UpgradeEngine.builder = initialBuilder;
			string databaseName = args[1];

			if (Console.IsOutputRedirected == false)
			{
				Console.WriteLine("--------------------------------------------------------------------");
				Console.WriteLine("  WARNING: DO NOT STOP THIS PROCESS TO AVOID DAMAGING THE DATABASE  ");
				Console.WriteLine("--------------------------------------------------------------------");
			}

			// STEP 1
			Console.WriteLine("\r\nExecuting step 1/3");
			// Dots start after one second and repeat every second until the step returns.
			DotTimer.Change(1000, 1000);
			(bool success1, string temporaryDatabaseName, int? originalDatabaseVersion) = UpgradeEngine.UpgradeDatabaseStart(databaseName);
			DotTimer.Change(Timeout.Infinite, Timeout.Infinite);
			// STEP 2
			if (success1)
			{
				Console.WriteLine("\r\n\r\nStep 1/3 Done");
				Console.WriteLine("\r\nExecuting step 2/3");
				DotTimer.Change(1000, 1000);
				(bool success2, int? targetDatabaseVersion) = UpgradeEngine.UpgradeDatabasePrepare(temporaryDatabaseName, dbBAKFilePath);
				DotTimer.Change(Timeout.Infinite, Timeout.Infinite);
				// STEP 3
				if (success2)
				{
					Console.WriteLine("\r\n\r\nStep 2/3 Done");
					// The versions are nullable ints. Two nulls count as equal, so no upgrade is
					// run; one null against a number counts as different. For example, 150 against
					// 170 migrates with the script for versions above 160.
					if (originalDatabaseVersion != targetDatabaseVersion)
					{
						Console.WriteLine("\r\n\r\nExecuting step 3/3 - Upgrading from version " + originalDatabaseVersion.ToString() + " to " + targetDatabaseVersion.ToString() + "\r\n\r\n");
						DotTimer.Change(1000, 1000);
						bool success3 = UpgradeEngine.UpgradeDatabaseMigrate(databaseName, targetDatabaseVersion);
						DotTimer.Change(Timeout.Infinite, Timeout.Infinite);
						if (success3)
						{
							Console.WriteLine("\r\n\r\nStep 3/3 Done.\r\n\r\nDatabase upgrade completed successfully");
							retVal = 0;
							// The temporary database is dropped only after a successful migration;
							// the BAK file is left in place.
							UpgradeEngine.DeleteDatabase(temporaryDatabaseName);
						}
						// VALORE DI RITORNO
						else
						{
							retVal = -4;
							// Failed migration keeps code -4 unless the restore below also fails.
							rollbackFlag = true;
						}
					}
					else
					{
						Console.WriteLine("\r\n\r\nUpgrade was not needed");
						retVal = 0;
						// The return code stays 0, but the original is still restored from its
						// backup and the temporary database dropped.
						rollbackFlag = true;
					}
				}
				// VALORE DI RITORNO
				else
				{
					retVal = -5;
					// When prepare fails, only the temporary database is dropped; the original is
					// not restored.
					if (!string.IsNullOrEmpty(temporaryDatabaseName))
					{
						Console.WriteLine("\r\n\r\nRemoving temporary database");
						DotTimer.Change(1000, 1000);
						UpgradeEngine.DeleteDatabase(temporaryDatabaseName);
						DotTimer.Change(Timeout.Infinite, Timeout.Infinite);
						Console.WriteLine("\r\n\r\nTemporary database successfully removed." +
							"\r\nDatabase upgrade has been aborted.");
					}
				}
			}
			// VALORE DI RITORNO
			else
			{
				retVal = -6;
				// Start can fail after its procedure has returned a name, for example while taking
				// the database offline. In that case there is a temporary database to drop. A
				// failure before that point, such as an active session, lands in the else branch.
				if (!string.IsNullOrEmpty(temporaryDatabaseName))
				{
					Console.WriteLine("\r\n\r\nRemoving temporary database");
					DotTimer.Change(1000, 1000);
					UpgradeEngine.DeleteDatabase(temporaryDatabaseName);
					DotTimer.Change(Timeout.Infinite, Timeout.Infinite);
					Console.WriteLine("\r\n\r\nTemporary database successfully removed." +
						"\r\nDatabase upgrade has been aborted.");
				}
				else Console.WriteLine("\r\n\r\nError occurred in step 1: missing database name");
			}
			if (rollbackFlag)
			{
				Console.WriteLine("\r\n\r\nRestoring original and removing temporary databases");
				DotTimer.Change(1000, 1000);
				// RestoreDatabase must run before DeleteDatabase; it reads "<name>.BAK", which SQL
				// Server resolves on the server side. A relative name goes to the instance's
				// default backup folder.
				// The temporary database holds the original's rows, so it is kept when the restore
				// fails.
				bool restored = UpgradeEngine.RestoreDatabase(databaseName);
				// A failed restore changes the code to -7, overriding -4 or 0.
				if (restored) UpgradeEngine.DeleteDatabase(temporaryDatabaseName);
				else retVal = -7;
				DotTimer.Change(Timeout.Infinite, Timeout.Infinite);
				Console.WriteLine(restored ? "\r\n\r\nDatabase upgrade has been aborted, original database has been restored"
					: "\r\n\r\nOriginal database could not be restored, its copy " + temporaryDatabaseName + " has been kept");
			}
			return retVal;
		}
	}

	/// <summary>
	/// Each method opens its own connection from the shared builder and reports failures by
	/// printing the exception message and returning false, instead of throwing. Start and Prepare
	/// also return the values the caller needs for the next step.
	/// </summary>
	public static class UpgradeEngine
	{
		/// <summary>
		/// Shared by every engine call; Main replaces it with its builder, which carries the
		/// command line's credentials (or Windows authentication) and a 5-second connect timeout.
		/// </summary>
		internal static SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder()
		{
			IntegratedSecurity = true,
			ConnectTimeout = 5,
			ApplicationName = "Next Plugin Database Upgrade"
		};

		/// <summary>
		/// Bracket-quotes a SQL identifier by doubling any closing bracket. For example, "a]b"
		/// becomes "[a]]b]", and null becomes "[]".
		/// </summary>
		private static string QuoteIdentifier(string name)
		{
			return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
		}

		/// <summary>
		/// Quotes a T-SQL string literal by doubling single quotes. For example, O'Brien becomes
		/// 'O''Brien'.
		/// </summary>
		private static string QuoteLiteral(string value)
		{
			return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
		}

		/// <summary>
		/// Switches to master before dropping, because SQL Server cannot drop the database a
		/// connection is using. Returns false on any SQL or connection error.
		/// </summary>
		public static bool DeleteDatabase(string databaseName)
		{
			if (builder.DataSource == null)
			{
				Console.WriteLine("Engine uninitialized");
				return false;
			}
			using (SqlConnection connection = new SqlConnection(builder.ToString()))
			{
				SqlCommand command = null;
				try
				{
					connection.Open();
					command = new SqlCommand("use master; drop database " + QuoteIdentifier(databaseName) + ";", connection);
					command.CommandType = System.Data.CommandType.Text;
					// The timeout is in seconds, so this allows up to four hours.
					command.CommandTimeout = 14400;
					command.ExecuteNonQuery();
					// Disposing and nulling here keeps the finally block from disposing the
					// command a second time.
					command.Dispose(); command = null;
					connection.Close();
				}
				catch (Exception ex)
				{
					Console.WriteLine("\r\nException occurred: " + ex.Message);
					return false;
				}
				finally
				{
					if (command != null) command.Dispose();
					if (connection.State == System.Data.ConnectionState.Open) connection.Close();
				}
			}

			return true;
		}

		/// <summary>
		/// "with file = 1, replace" restores the first backup set in the file and overwrites the
		/// existing database of the same name.
		/// </summary>
		public static bool RestoreDatabase(string databaseName)
		{
			if (builder.DataSource == null)
			{
				Console.WriteLine("Engine uninitialized");
				return false;
			}
			using (SqlConnection connection = new SqlConnection(builder.ToString()))
			{
				SqlCommand command = null;
				try
				{
					connection.Open();
					command = new SqlCommand("use master; restore database " + QuoteIdentifier(databaseName) + " from disk = " + QuoteLiteral(databaseName + ".BAK") + " with file = 1, replace", connection);
					command.CommandType = System.Data.CommandType.Text;
					command.CommandTimeout = 14400;
					command.ExecuteNonQuery();
					command.Dispose(); command = null;
					connection.Close();
				}
				catch (Exception ex)
				{
					Console.WriteLine("\r\nException occurred: " + ex.Message);
					return false;
				}
				finally
				{
					if (command != null) command.Dispose();
					if (connection.State == System.Data.ConnectionState.Open) connection.Close();
				}
			}

			return true;
		}

		/// <summary>
		/// Returns success, the temporary database name and the version read from tbInfo. The name
		/// can be set even when success is false, if a later statement throws.
		/// </summary>
		public static (bool, string, int?) UpgradeDatabaseStart(string databaseName)
		{
			int? originalDbVersion = default;
			string temporaryDatabaseName = null;
			if (builder.DataSource == null)
			{
				Console.WriteLine("Engine uninitialized");
				return (false, null, null);
			}
			using (SqlConnection connection = new SqlConnection(builder.ToString()))
			{
				object oretval;
				SqlCommand command = new SqlCommand(string.Empty, connection);
				command.CommandType = System.Data.CommandType.Text;
				SqlCommand initCommand = new SqlCommand(string.Empty, connection);
				initCommand.CommandType = System.Data.CommandType.Text;
				SqlCommand commandBAK = new SqlCommand(string.Empty, connection);
				commandBAK.CommandType = System.Data.CommandType.StoredProcedure;
				try
				{
					connection.Open();
					Console.WriteLine("\r\n\r\nConnection to server [" + builder.DataSource + "] established");
					// Any session connected to the database blocks the upgrade. Only one session
					// is reported because of top 1, so the tool may need several runs to name them
					// all.
					command.CommandText = "select top 1 program_name + ' (' + host_name + ')' from " +
						" sys.dm_exec_sessions inner join sys.databases on (sys.dm_exec_sessions.database_id = sys.databases.database_id) where" +
						" sys.databases.name = '" + databaseName.Replace("'", "''") + "'";
					oretval = command.ExecuteScalar();
					if (oretval != null && oretval != DBNull.Value)
					{
						Console.WriteLine("\r\n\r\nYou must close the following active session on database " + databaseName + " before proceed:" +
							"\r\n\r\n\t" + oretval.ToString() + "\r\n");
						return (false, null, null);
					}

					// "use" changes the connection's current database for the commands that
					// follow. The object_id lookups, procedure creation and tbInfo read therefore
					// all happen in the target database.
					command.CommandText = "use " + QuoteIdentifier(databaseName);
					command.ExecuteNonQuery();
					Console.WriteLine("\r\nDatabase [" + databaseName + "] successfully open");

					// Existing copies are dropped first, because the scripts' CREATE PROCEDURE
					// statements fail if the procedure already exists.
					command.CommandText = "select object_id('Sys_UpgradeDatabaseStart')";
					if ((oretval = command.ExecuteScalar()) != null && oretval != DBNull.Value)
					{
						command.CommandText = $"drop procedure dbo.{nameof(NextPluginDBUpgrade.Properties.Resources.Sys_UpgradeDatabaseStart)}";
						command.ExecuteNonQuery();
					}

					command.CommandText = $"select object_id('{nameof(NextPluginDBUpgrade.Properties.Resources.Sys_UpgradeDatabasePrepare)}')";
					if ((oretval = command.ExecuteScalar()) != null && oretval != DBNull.Value)
					{
						command.CommandText = $"drop procedure dbo.{nameof(NextPluginDBUpgrade.Properties.Resources.Sys_UpgradeDatabasePrepare)}";
						command.ExecuteNonQuery();
					}

					// SqlClient does not understand GO, so each script is split into batches on GO
					// lines delimited by CRLF. The final "\r\nGO" separator catches a GO at the
					// very end of the script.
					foreach (string queryPart in NextPluginDBUpgrade.Properties.Resources
							.Sys_UpgradeDatabaseStart.Split(new[] { "\r\nGO\r\n", "\r\nGo\r\n", "\r\ngO\r\n", "\r\ngo\r\n", "\r\nGO" }, StringSplitOptions.RemoveEmptyEntries))
					{
						initCommand.CommandText = queryPart;
						initCommand.ExecuteNonQuery();
					}
					foreach (string queryPart in NextPluginDBUpgrade.Properties.Resources
							.Sys_UpgradeDatabasePrepare.Split(new[] { "\r\nGO\r\n", "\r\nGo\r\n", "\r\ngO\r\n", "\r\ngo\r\n", "\r\nGO" }, StringSplitOptions.RemoveEmptyEntries))
					{
						initCommand.CommandText = queryPart;
						initCommand.ExecuteNonQuery();
					}

					command.CommandText = "select IntValue from tbInfo where InfoId = 1";
					if ((oretval = command.ExecuteScalar()) != null && oretval != DBNull.Value)
					{
						// A value that is not an integer makes int.Parse throw. The catch then
						// returns failure with no temporary name.
						originalDbVersion = int.Parse(oretval.ToString());
					}

					Console.WriteLine("\r\nBacking up database before upgrade, step 1/3");

					commandBAK.CommandText = "Sys_UpgradeDatabaseStart";
					commandBAK.CommandTimeout = 14400;
					// ExecuteScalar returns null when the procedure yields no rows, and ToString
					// then throws into the catch. A DBNull result becomes an empty string, which
					// makes the final return report failure.
					temporaryDatabaseName = commandBAK.ExecuteScalar().ToString();

					// bring database offline, rolling back open transactions
					initCommand.CommandText = $"use master; alter database {QuoteIdentifier(databaseName)} set offline with rollback immediate;";
					initCommand.ExecuteNonQuery();

					// bring database online
					initCommand.CommandText = $"use master; alter database {QuoteIdentifier(databaseName)} set online;";
					initCommand.ExecuteNonQuery();

					commandBAK.Dispose(); commandBAK = null;
					command.Dispose(); command = null;
					initCommand.Dispose(); initCommand = null;
					connection.Close();
				}
				catch (Exception ex)
				{
					Console.WriteLine("\r\nException occurred: " + ex.Message);
					return (false, temporaryDatabaseName, originalDbVersion);
				}
				finally
				{
					if (commandBAK != null) commandBAK.Dispose();
					if (command != null) command.Dispose();
					if (initCommand != null) initCommand.Dispose();
					if (connection.State == System.Data.ConnectionState.Open) connection.Close();
				}
			}

			// Success requires a non-empty temporary name, because the caller uses it for prepare
			// and cleanup.
			return (!string.IsNullOrEmpty(temporaryDatabaseName), temporaryDatabaseName, originalDbVersion);
		}

		/// <summary>
		/// Returns success and the version found in the database named by the prepare procedure.
		/// There is no check for an uninitialized builder here, unlike Start.
		/// </summary>
		public static (bool, int?) UpgradeDatabasePrepare(string temporaryDatabaseName, string backupFilePath)
		{
			int? targetDbVersion = default;
			using (SqlConnection connection = new SqlConnection(builder.ToString()))
			{
				SqlCommand command = new SqlCommand(string.Empty, connection);
				command.CommandType = System.Data.CommandType.Text;
				SqlCommand commandPREP = new SqlCommand(string.Empty, connection);
				commandPREP.CommandType = System.Data.CommandType.StoredProcedure;
				try
				{
					connection.Open();
					// The stored procedure below is resolved in the temporary database, because
					// the connection switched to it here.
					command.CommandText = "use " + QuoteIdentifier(temporaryDatabaseName) + ";";
					command.ExecuteNonQuery();

					Console.WriteLine("\r\nPreparing database for upgrade, step 2/3");

					commandPREP.CommandText = "Sys_UpgradeDatabasePrepare";
					commandPREP.CommandTimeout = 14400;
					// A size of -1 declares nvarchar(max), so long paths are not truncated.
					commandPREP.Parameters.Add("@DatabaseBAKFilePath", System.Data.SqlDbType.NVarChar, -1).Value = backupFilePath;
					// A result that is not a string becomes null. QuoteIdentifier then yields
					// "[]", the next "use" throws, and the method reports failure.
					string preparedDatabaseName = commandPREP.ExecuteScalar() as string;

					command.CommandText = "use " + QuoteIdentifier(preparedDatabaseName) + "; select IntValue from tbInfo where InfoId = 1";
					object oretval = command.ExecuteScalar();
					if (oretval != null && oretval != DBNull.Value)
					{
						targetDbVersion = int.Parse(oretval.ToString());
					}

					command.Dispose(); command = null;
					commandPREP.Dispose(); commandPREP = null;

					connection.Close();
				}
				catch (Exception ex)
				{
					Console.WriteLine("\r\nException occurred: " + ex.Message);
					return (false, targetDbVersion);
				}
				finally
				{
					if (commandPREP != null) commandPREP.Dispose();
					if (command != null) command.Dispose();
					if (connection.State == System.Data.ConnectionState.Open) connection.Close();
				}
			}

			return (true, targetDbVersion);
		}

		/// <summary>
		/// Runs against the original database, not the temporary one. Returns false on any error,
		/// and the caller then restores the original.
		/// </summary>
		public static bool UpgradeDatabaseMigrate(string databaseName, int? newDatabaseVersion)
		{
			using (SqlConnection connection = new SqlConnection(builder.ToString()))
			{
				SqlCommand command = new SqlCommand(string.Empty, connection);
				command.CommandType = System.Data.CommandType.Text;
				SqlCommand scriptCommand = new SqlCommand(string.Empty, connection);
				scriptCommand.CommandType = System.Data.CommandType.Text;
				SqlCommand commandUPG = new SqlCommand(string.Empty, connection);
				commandUPG.CommandType = System.Data.CommandType.StoredProcedure;
				try
				{
					connection.Open();
					// Prints PRINT output and informational messages from the migration scripts
					// and procedure as they arrive.
					connection.InfoMessage += new SqlInfoMessageEventHandler((object s, SqlInfoMessageEventArgs e) => { Console.WriteLine(e.Message); });

					command.CommandText = "use " + QuoteIdentifier(databaseName);
					command.ExecuteNonQuery();
					Console.WriteLine("\r\nUpgrading database and migrating data, step 3/3");

					// Versions up to 160 use the _160 script and higher versions use the _180 one;
					// for example, 160 picks _160 and 161 picks _180. A null version compares
					// false here, so it takes the _180 branch.
					if (newDatabaseVersion <= 160)
					{
						command.CommandText = $"select object_id('{nameof(NextPluginDBUpgrade.Properties.Resources.Sys_UpgradeDatabaseMigrate_Max_Version_160)}')";
						object oretval = command.ExecuteScalar();
						if (oretval != null && oretval != DBNull.Value)
						{
							command.CommandText = $"drop procedure dbo.{nameof(NextPluginDBUpgrade.Properties.Resources.Sys_UpgradeDatabaseMigrate_Max_Version_160)}";
							command.ExecuteNonQuery();
						}
					}
					else
					{
						command.CommandText = $"select object_id('{nameof(NextPluginDBUpgrade.Properties.Resources.Sys_UpgradeDatabaseMigrate_Max_Version_180)}')";
						object oretval = command.ExecuteScalar();
						if (oretval != null && oretval != DBNull.Value)
						{
							command.CommandText = $"drop procedure dbo.{nameof(NextPluginDBUpgrade.Properties.Resources.Sys_UpgradeDatabaseMigrate_Max_Version_180)}";
							command.ExecuteNonQuery();
						}
					}

					if (newDatabaseVersion <= 160)
					{
						foreach (string queryPart in NextPluginDBUpgrade.Properties.Resources
							.Sys_UpgradeDatabaseMigrate_Max_Version_160.Split(new[] { "\r\nGO\r\n", "\r\nGo\r\n", "\r\ngO\r\n", "\r\ngo\r\n", "\r\nGO" }, StringSplitOptions.RemoveEmptyEntries))
						{
							scriptCommand.CommandText = queryPart;
							scriptCommand.ExecuteNonQuery();
						}
					}
					else
					{
						foreach (string queryPart in NextPluginDBUpgrade.Properties.Resources
							.Sys_UpgradeDatabaseMigrate_Max_Version_180.Split(new[] { "\r\nGO\r\n", "\r\nGo\r\n", "\r\ngO\r\n", "\r\ngo\r\n", "\r\nGO" }, StringSplitOptions.RemoveEmptyEntries))
						{
							scriptCommand.CommandText = queryPart;
							scriptCommand.ExecuteNonQuery();
						}
					}

					// The procedure name is derived from the same resource name as the script just
					// run, so the executed procedure matches the one created.
					if (newDatabaseVersion <= 160)
						commandUPG.CommandText = nameof(NextPluginDBUpgrade.Properties.Resources.Sys_UpgradeDatabaseMigrate_Max_Version_160);
					else
						commandUPG.CommandText = nameof(NextPluginDBUpgrade.Properties.Resources.Sys_UpgradeDatabaseMigrate_Max_Version_180);
					// Four hours, in seconds, for the whole data migration.
					commandUPG.CommandTimeout = 14400;
					commandUPG.ExecuteNonQuery();
					commandUPG.Dispose(); commandUPG = null;
					command.Dispose(); command = null;
					connection.Close();
				}
				catch (Exception ex)
				{
					Console.WriteLine("\r\nException occurred: " + ex.Message);
					return false;
				}
				finally
				{
					if (commandUPG != null) commandUPG.Dispose();
					if (command != null) command.Dispose();
					if (connection.State == System.Data.ConnectionState.Open) connection.Close();
				}
			}

			return true;
		}
	}
}
