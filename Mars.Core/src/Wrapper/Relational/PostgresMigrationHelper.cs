using Npgsql;

namespace Mars.Core.Data.Wrapper.Relational
{
    /// <summary>
    /// Prepares the database that a PostgreSQL store works in.
    /// </summary>
    public static class PostgresMigrationHelper
    {
        /// <summary>
        /// Creates the database when missing, switches the open connection to it and enables
        /// PostGIS there when the server offers it.
        /// </summary>
        public static void SetupDatabase(NpgsqlConnection connection, string name)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT EXISTS (SELECT 1 FROM pg_database WHERE datname = @name)";
                command.Parameters.AddWithValue("name", name);
                if (!(bool)command.ExecuteScalar())
                {
                    command.Parameters.Clear();
                    command.CommandText = $"CREATE DATABASE \"{name}\"";
                    try
                    {
                        command.ExecuteNonQuery();
                    }
                    catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.DuplicateDatabase)
                    {
                        // created meanwhile by another connection
                    }
                }
            }

            connection.ChangeDatabase(name);

            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    "SELECT EXISTS (SELECT 1 FROM pg_available_extensions WHERE name = 'postgis')";
                if ((bool)command.ExecuteScalar())
                {
                    command.CommandText = "CREATE EXTENSION IF NOT EXISTS postgis";
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
