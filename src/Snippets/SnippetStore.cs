using Microsoft.Data.Sqlite;
using Cyrifen.Core.Cloud;

namespace Cyrifen.Core.Snippets;

/// <summary>Saved shell commands, with a few built-in ones seeded on every open.</summary>
public sealed class SnippetStore
{
    private static readonly SnippetRecord[] Defaults =
    {
        new() { Id = "builtin-disk-usage", Name = "Disk usage", Command = "df -h", Description = "Free space per mounted file system.", Tags = "system" },
        new() { Id = "builtin-memory", Name = "Memory", Command = "free -h", Description = "Used and free memory.", Tags = "system" },
        new() { Id = "builtin-top-processes", Name = "Top processes", Command = "ps aux --sort=-%cpu | head -n 15", Description = "Processes using the most CPU.", Tags = "system" },
        new() { Id = "builtin-listening-ports", Name = "Listening ports", Command = "ss -tulpn", Description = "Sockets waiting for connections.", Tags = "network" },
        new() { Id = "builtin-recent-logs", Name = "Recent logs", Command = "journalctl -n 100 --no-pager", Description = "The last 100 journal lines.", Tags = "logs" },
    };

    private const string Insert =
        "INSERT INTO snippets(id,name,command,description,tags,shell,created_at) VALUES($id,$name,$cmd,$desc,$tags,$shell,$c) ";

    private readonly SqliteConnection _db;

    public SnippetStore(SqliteConnection db) => _db = db;

    /// <summary>Adds each built-in snippet whose id is missing; existing rows, edited or not, are kept.</summary>
    public void SeedDefaults()
    {
        foreach (var s in Defaults) Write(s, Insert + "ON CONFLICT(id) DO NOTHING");
    }

    public IReadOnlyList<SnippetRecord> List()
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT id,name,command,description,tags,shell FROM snippets ORDER BY name COLLATE NOCASE";
        using var reader = cmd.ExecuteReader();
        var list = new List<SnippetRecord>();
        while (reader.Read())
        {
            list.Add(new SnippetRecord
            {
                Id = reader.GetString(0),
                Name = reader.GetString(1),
                Command = reader.GetString(2),
                Description = reader.IsDBNull(3) ? null : reader.GetString(3),
                Tags = reader.IsDBNull(4) ? "" : reader.GetString(4),
                Shell = reader.IsDBNull(5) ? null : reader.GetString(5),
            });
        }

        return list;
    }

    /// <summary>Inserts or updates by Id; a blank Id gets a new one. created_at keeps the first insert.</summary>
    public void Upsert(SnippetRecord s)
    {
        if (string.IsNullOrEmpty(s.Id)) s.Id = Guid.NewGuid().ToString("N");
        Write(s, Insert + "ON CONFLICT(id) DO UPDATE SET name=$name,command=$cmd,description=$desc,tags=$tags,shell=$shell");
    }

    public void Delete(string id)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "DELETE FROM snippets WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    private void Write(SnippetRecord s, string sql)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$id", s.Id);
        cmd.Parameters.AddWithValue("$name", s.Name);
        cmd.Parameters.AddWithValue("$cmd", s.Command);
        cmd.Parameters.AddWithValue("$desc", (object?)s.Description ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$tags", s.Tags);
        cmd.Parameters.AddWithValue("$shell", (object?)s.Shell ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$c", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        cmd.ExecuteNonQuery();
    }
}
