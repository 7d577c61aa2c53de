/*
 * Switches a set of SQL Server databases to the FULL recovery model, leaving alone any that
 * already use it. Run stores the logger and connection string, then SetFullRecovery opens one
 * connection and takes its names from GetAllFmDatabasesNames: the connection string's initial
 * catalog, then databases whose names begin with that catalog name plus ".Documents.". Each
 * database is changed by its own conditional ALTER, and a failure is logged without stopping the
 * others.
 */
using FM.Update.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Data.SqlClient;

namespace SetSqlServerFullRecoveryExtension
{
	/// <summary>
	/// The MEF export makes this class available to imports of IUpdateExtension.
	/// </summary>
	[Export(typeof(IUpdateExtension))]
    public class SetSqlServerFullRecoveryExtension : ISetSqlServerFullRecoveryExtension
    {
		IExtensionsLogger log;

        public string Name
        {
			get { return "Set the FM database to FULL RECOVERY"; }
        }

		public bool RunOnce
        {
            get { return false; }
        }


        string connectionString;
        public bool Run(IExtensionsLogger log, string connectionString)
        {
			this.log = log;
            this.connectionString = connectionString;

            return SetFullRecovery();
        }

        private bool SetFullRecovery()
        {
            bool success = true;
			log.LogStart(null);
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();
                // All names are read before the first ALTER runs, since an open reader on this
                // connection would make each command fail.
                foreach (string databaseName in GetAllFmDatabasesNames(connection).ToList())
                {
                    // ALTER DATABASE cannot take the database name as a parameter, so it is
                    // formatted into brackets with each ] doubled; for example, a]b becomes
                    // [a]]b]. The recovery-model check still uses @name.
                    string command = string.Format(@"IF((SELECT recovery_model_desc FROM sys.databases WHERE name = @name) <> 'FULL')
                                        BEGIN
                                           ALTER DATABASE [{0}] SET RECOVERY FULL
                                        END", databaseName.Replace("]", "]]"));
                    var sqlCommand = new SqlCommand(command, connection);
                    sqlCommand.Parameters.AddWithValue("@name", databaseName);
                    try
                    {
                        sqlCommand.ExecuteNonQuery();
                        log.LogEnd(string.Format("SQL Server database [{0}] successfully configured", databaseName));
                    }
                    catch (Exception ex)
                    {
                        // A failure only sets the overall result to false, and the loop goes on to
                        // the next database.
                        log.LogEnd(string.Format("Failed to configure SQL Server database [{0}]:\n{1}", databaseName, ex.Message));
                        success = false;
                    }
                }
            }

            return success;
        }

        private IEnumerable<string> GetAllFmDatabasesNames(SqlConnection connection)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
            var databaseName = builder.InitialCatalog;
            // The initial catalog is yielded before any query runs, so it is always the first name
            // processed.
            yield return databaseName;

            string sqlCommandText = @"SELECT name
                    FROM sys.databases
                    WHERE name like @pattern
                    ORDER BY name DESC";
            using (var myCommand = new SqlCommand(sqlCommandText, connection))
            {
                // If the catalog is FM, the pattern is FM.Documents.%, which matches names such as
                // FM.Documents.A but not FM itself.
                myCommand.Parameters.AddWithValue("@pattern", databaseName + ".Documents.%");
                using (var myReader = myCommand.ExecuteReader())
                {
                    while (myReader.Read())
                        yield return myReader.GetString(0);
                }
            }
        }

    }
}
