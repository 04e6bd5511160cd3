/*
 * Opens or creates cyrifen.sqlite in the data directory and sets WAL journaling, foreign keys and
 * a busy timeout. It brings the schema up to date before any caller sees the connection.
 * AppDatabase owns that one connection and closes it on Dispose. Migrations records the highest
 * applied version in schema_version. Each newer step runs with its version row inside a single
 * transaction, so a step is either fully applied and recorded or not at all.
 */
using Microsoft.Data.Sqlite;
using Cyrifen.Core.Security;

namespace Cyrifen.Core.Storage;

/// <summary>Owns the single process-wide SQLite connection (WAL mode) and exposes typed
/// repositories. One connection is held open for the lifetime of the app, guarded by a
/// lock in each repository, to avoid "database is locked" contention between hosts, tunnel
/// events, transfers, AI streaming and cloud sync.</summary>
public sealed class AppDatabase : IDisposable
{
    /// <summary>
    /// Owned by this object and closed by Dispose, so stores built on it must not be used
    /// afterwards.
    /// </summary>
    public SqliteConnection Connection { get; }
    public string Path { get; }

    private AppDatabase(string path, SqliteConnection connection)
    {
        Path = path;
        Connection = connection;
    }

    public static AppDatabase Open(string dataDirectory)
    {
        Directory.CreateDirectory(dataDirectory);
        // Every open of the same directory uses the same file name.
        var path = System.IO.Path.Combine(dataDirectory, "cyrifen.sqlite");
        var csb = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            // We handle pooling via a single shared connection; disable ADO pooling so WAL
            // locking stays predictable on every platform.
            Pooling = false,
        };
        var connection = new SqliteConnection(csb.ToString());
        connection.Open();
        try
        {
            using (var pragma = connection.CreateCommand())
            {
                // foreign_keys applies per connection, so it is set on every open. busy_timeout
                // makes a locked database wait up to 5000 ms before failing.
                pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;";
                pragma.ExecuteNonQuery();
            }
            Migrations.Apply(connection);
        }
        catch
        {
            // A failed open releases the file and its lock.
            connection.Dispose();
            // A bare throw rethrows the original exception with its stack trace.
            throw;
        }
        return new AppDatabase(path, connection);
    }

    /// <summary>Secret blob store sharing the same connection.</summary>
    public SqliteSecrets Secrets() => new(Connection);

    /// <summary>
    /// Closing the connection ends the database for every store that shares it.
    /// </summary>
    public void Dispose() => Connection.Dispose();
}

/// <summary>Ordered, idempotent schema migrations. <c>schema_version</c> stores the highest
/// applied version (monotonically increasing).</summary>
internal static class Migrations
{
    /// <summary>
    /// Versions must stay ascending and unique. Steps use plain CREATE TABLE, so only the version
    /// check keeps an applied step from running again.
    /// </summary>
    private static readonly (int Version, string Sql)[] Steps =
    {
        (1, """
            CREATE TABLE secrets (
                id TEXT PRIMARY KEY,
                blob BLOB NOT NULL,
                created_at INTEGER NOT NULL
            );
            CREATE TABLE host_profiles (
                id TEXT PRIMARY KEY,
                name TEXT NOT NULL,
                hostname TEXT NOT NULL,
                port INTEGER NOT NULL DEFAULT 22,
                username TEXT NOT NULL DEFAULT '',
                protocol TEXT NOT NULL DEFAULT 'ssh',
                auth_method TEXT NOT NULL DEFAULT 'password',
                password_secret_id TEXT,
                key_secret_id TEXT,
                passphrase_secret_id TEXT,
                jump_profile_id TEXT,
                group_name TEXT,
                tags TEXT,
                favorite INTEGER NOT NULL DEFAULT 0,
                color TEXT,
                startup_directory TEXT,
                startup_command TEXT,
                keepalive_seconds INTEGER NOT NULL DEFAULT 30,
                timeout_seconds INTEGER NOT NULL DEFAULT 20,
                reconnect TEXT NOT NULL DEFAULT 'manual',
                terminal_profile TEXT,
                created_at INTEGER NOT NULL,
                updated_at INTEGER NOT NULL
            );
            CREATE TABLE host_keys (
                host TEXT NOT NULL,
                port INTEGER NOT NULL,
                key_type TEXT NOT NULL,
                sha256 TEXT NOT NULL,
                key_base64 TEXT,
                trusted_at INTEGER NOT NULL,
                PRIMARY KEY(host, port)
            );
            CREATE TABLE snippets (
                id TEXT PRIMARY KEY,
                name TEXT NOT NULL,
                command TEXT NOT NULL,
                description TEXT,
                tags TEXT,
                shell TEXT,
                created_at INTEGER NOT NULL
            );
            CREATE TABLE workspaces (
                id TEXT PRIMARY KEY,
                name TEXT NOT NULL,
                layout_json TEXT NOT NULL,
                auto_connect INTEGER NOT NULL DEFAULT 0,
                updated_at INTEGER NOT NULL
            );
            CREATE TABLE settings (
                key TEXT PRIMARY KEY,
                value TEXT NOT NULL
            );
            CREATE TABLE recent_sessions (
                id TEXT PRIMARY KEY,
                profile_id TEXT,
                title TEXT NOT NULL,
                host TEXT,
                closed_at INTEGER NOT NULL
            );
            CREATE TABLE transfers (
                id TEXT PRIMARY KEY,
                json TEXT NOT NULL,
                updated_at INTEGER NOT NULL
            );
            CREATE INDEX idx_profiles_name ON host_profiles(name);
            CREATE INDEX idx_profiles_host ON host_profiles(hostname);
            """),
    };

    public static void Apply(SqliteConnection db)
    {
        using (var c = db.CreateCommand())
        {
            // IF NOT EXISTS lets every open run this before reading the version.
            c.CommandText = "CREATE TABLE IF NOT EXISTS schema_version (\r\n    version INTEGER PRIMARY KEY\r\n);";
            c.ExecuteNonQuery();
        }

        var current = 0;
        using (var c = db.CreateCommand())
        {
            // COALESCE turns an empty table into 0, so a fresh database runs every step.
            c.CommandText = "SELECT COALESCE(MAX(version), 0) FROM schema_version";
            current = Convert.ToInt32(c.ExecuteScalar());
        }

        foreach (var (version, sql) in Steps)
        {
            // With current = 1, step 1 is skipped and only later steps run.
            if (version <= current) continue;
            // If any statement fails, the transaction is disposed without Commit and rolls back.
            // The exception reaches AppDatabase.Open, which closes the connection.
            using var tx = db.BeginTransaction();
            using (var c = db.CreateCommand())
            {
                c.Transaction = tx;
                c.CommandText = sql;
                // A single call runs the step's whole multi-statement script.
                c.ExecuteNonQuery();
            }
            using var v = db.CreateCommand();
            v.Transaction = tx;
            // version is the primary key, so recording the same version twice would fail.
            v.CommandText = "INSERT INTO schema_version(version) VALUES($v)";
            v.Parameters.AddWithValue("$v", version);
            v.ExecuteNonQuery();
            tx.Commit();
        }
    }
}
