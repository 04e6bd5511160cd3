/*
 * Stores opaque secret blobs in the secrets table, keyed by string id, on a connection owned by
 * the caller. Put inserts or overwrites, Get returns the bytes or null, and Delete removes a row.
 * The blobs are not encrypted or decoded here; Vault seals them first.
 */
using Microsoft.Data.Sqlite;

namespace Cyrifen.Core.Security;

public sealed class SqliteSecrets
{
    private readonly SqliteConnection _db;

    public SqliteSecrets(SqliteConnection db) => _db = db;

    public void Put(string id, byte[] blob)
    {
        using var cmd = _db.CreateCommand();
        // On conflict only the blob is replaced, so created_at keeps the time of the first insert.
        cmd.CommandText =
            "INSERT INTO secrets(id, blob, created_at) VALUES($id, $blob, $ts) " +
            "ON CONFLICT(id) DO UPDATE SET blob=$blob";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$blob", blob);
        cmd.Parameters.AddWithValue("$ts", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        cmd.ExecuteNonQuery();
    }

    public byte[]? Get(string id)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT blob FROM secrets WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        using var reader = cmd.ExecuteReader();
        // A missing id gives null. The cast expects the blob column to hold bytes.
        return reader.Read() ? (byte[])reader["blob"] : null;
    }

    public void Delete(string id)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "DELETE FROM secrets WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }
}
