/*
 * Keeps rows as JSON text in one SQLite file, ManicTime.db, in the data folder, with one table per
 * kind and Id as the text key. Each operation opens its own connection through ExecuteAsync.
 * Before it runs its SQL, ExecuteAsync creates the kind's table the first time this instance sees
 * that kind. So reading or numbering a kind that was never written gives an empty result instead
 * of an error.
 */
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Storage
{
    /// <summary>
    /// The server's storage: one SQLite file in the data folder, a table per kind of row, each row an id and its JSON.
    /// </summary>
    public class DocumentStore
    {
        private readonly string _connectionString;
        /// <summary>
        /// Kinds whose table this instance has already ensured; it is guarded by a lock because
        /// calls run concurrently.
        /// </summary>
        private readonly HashSet<string> _createdTables = new();

        public DocumentStore(GlobalAppSettings appSettings)
        {
            var dataDir = appSettings.GetSnapshot().DataDir();
            Directory.CreateDirectory(dataDir);
            // With pooling off, every call opens and closes the database file itself.
            _connectionString = new SqliteConnectionStringBuilder
            {
                DataSource = Path.Combine(dataDir, "ManicTime.db"),
                Pooling = false
            }.ToString();
        }

        public async Task<T[]> GetAllAsync<T>(string kind, CancellationToken cancellationToken)
        {
            var result = new List<T>();
            // Rowid order follows insertion. A value saved again can move to the end, because
            // REPLACE deletes the old row and inserts a new one.
            await ExecuteAsync(kind, "SELECT Json FROM [" + kind + "] ORDER BY rowid", async command =>
            {
                using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    result.Add(JsonConvert.DeserializeObject<T>(reader.GetString(0))!);
            }, cancellationToken).ConfigureAwait(false);
            return result.ToArray();
        }

        public async Task<T?> GetAsync<T>(string kind, string id, CancellationToken cancellationToken)
        {
            object? json = null;
            await ExecuteAsync(kind, "SELECT Json FROM [" + kind + "] WHERE Id = $id", async command =>
            {
                command.Parameters.AddWithValue("$id", id);
                json = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);
            // ExecuteScalarAsync gives null when no row has the id, so a missing id returns
            // default.
            return json is string text ? JsonConvert.DeserializeObject<T>(text) : default;
        }

        /// <summary>
        /// The id is the key: saving an existing id replaces its JSON, and a new id adds a row.
        /// </summary>
        public Task SaveAsync<T>(string kind, string id, T value, CancellationToken cancellationToken) =>
            ExecuteAsync(kind, "INSERT OR REPLACE INTO [" + kind + "] (Id, Json) VALUES ($id, $json)", command =>
            {
                command.Parameters.AddWithValue("$id", id);
                command.Parameters.AddWithValue("$json", JsonConvert.SerializeObject(value));
                return command.ExecuteNonQueryAsync(cancellationToken);
            }, cancellationToken);

        public Task DeleteAsync(string kind, string id, CancellationToken cancellationToken) =>
            ExecuteAsync(kind, "DELETE FROM [" + kind + "] WHERE Id = $id", command =>
            {
                command.Parameters.AddWithValue("$id", id);
                return command.ExecuteNonQueryAsync(cancellationToken);
            }, cancellationToken);

        public async Task<int> NextIdAsync(string kind, CancellationToken cancellationToken)
        {
            long next = 1;
            // Takes the highest id read as an integer, plus one: ids "1" and "5" give 6, and an
            // empty table gives 1. In SQLite a text id that is not a number casts to 0.
            await ExecuteAsync(kind, "SELECT COALESCE(MAX(CAST(Id AS INTEGER)), 0) + 1 FROM [" + kind + "]", async command =>
                next = (long)(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))!, cancellationToken).ConfigureAwait(false);
            return (int)next;
        }

        /// <summary>Opens the database, creating its file when missing; tables are made on first use.</summary>
        public async Task OpenAsync(CancellationToken cancellationToken)
        {
            using var connection = new SqliteConnection(_connectionString);
            // SQLite creates a missing database file when it opens one by default; the connection
            // is closed again right away.
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        }

        private async Task ExecuteAsync(string kind, string sql, Func<SqliteCommand, Task> action, CancellationToken cancellationToken)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            // Creation runs synchronously inside the lock, so two calls for the same new kind do
            // not both create it.
            lock (_createdTables)
            {
                if (!_createdTables.Contains(kind))
                {
                    using var create = connection.CreateCommand();
                    // IF NOT EXISTS covers tables that a file from an earlier run already has.
                    create.CommandText = "CREATE TABLE IF NOT EXISTS [" + kind + "] (Id TEXT PRIMARY KEY, Json TEXT NOT NULL)";
                    create.ExecuteNonQuery();
                    _createdTables.Add(kind);
                }
            }

            using var command = connection.CreateCommand();
            command.CommandText = sql;
            await action(command).ConfigureAwait(false);
        }
    }
}
