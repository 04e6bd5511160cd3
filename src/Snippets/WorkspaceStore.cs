using Microsoft.Data.Sqlite;
using Cyrifen.Core.Cloud;

namespace Cyrifen.Core.Snippets;

/// <summary>Saved workspace layouts (which sessions open where).</summary>
public sealed class WorkspaceStore
{
    private readonly SqliteConnection _db;

    public WorkspaceStore(SqliteConnection db) => _db = db;

    public IReadOnlyList<WorkspaceRecord> List()
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT id,name,layout_json,auto_connect FROM workspaces ORDER BY name COLLATE NOCASE";
        using var reader = cmd.ExecuteReader();
        var list = new List<WorkspaceRecord>();
        while (reader.Read())
        {
            list.Add(new WorkspaceRecord
            {
                Id = reader.GetString(0),
                Name = reader.GetString(1),
                LayoutJson = reader.GetString(2),
                AutoConnect = reader.GetInt32(3) == 1,
            });
        }

        return list;
    }

    /// <summary>Inserts or updates by Id (a blank Id gets a new one) and stamps updated_at.</summary>
    public void Upsert(WorkspaceRecord w)
    {
        if (string.IsNullOrEmpty(w.Id)) w.Id = Guid.NewGuid().ToString("N");
        using var cmd = _db.CreateCommand();
        cmd.CommandText =
            "INSERT INTO workspaces(id,name,layout_json,auto_connect,updated_at) VALUES($id,$name,$layout,$auto,$u) " +
            "ON CONFLICT(id) DO UPDATE SET name=$name,layout_json=$layout,auto_connect=$auto,updated_at=$u";
        cmd.Parameters.AddWithValue("$id", w.Id);
        cmd.Parameters.AddWithValue("$name", w.Name);
        cmd.Parameters.AddWithValue("$layout", w.LayoutJson);
        cmd.Parameters.AddWithValue("$auto", w.AutoConnect ? 1 : 0);
        cmd.Parameters.AddWithValue("$u", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        cmd.ExecuteNonQuery();
    }

    public void Delete(string id)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "DELETE FROM workspaces WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }
}
