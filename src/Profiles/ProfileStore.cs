/*
 * Keeps host profiles and trusted SSH host keys in two SQLite tables over one shared connection.
 * Profile queries all go through ReadAll, which maps rows to HostProfile by column name. Upsert is
 * the only writer and stamps the timestamps itself. Host keys are read by column position and are
 * written only by TrustHostKey, which ReplaceHostKey simply forwards to. Every statement is
 * parameterised, and each command and reader is disposed per call.
 */
using Microsoft.Data.Sqlite;
using Cyrifen.Core.Security;

namespace Cyrifen.Core.Profiles;

public sealed class ProfileStore
{
    /// <summary>
    /// The connection is passed in and never opened or disposed here, so the caller owns its
    /// lifetime and must open it before any call.
    /// </summary>
    private readonly SqliteConnection _db;

    public ProfileStore(SqliteConnection db) => _db = db;

    public IReadOnlyList<HostProfile> List()
    {
        using var cmd = _db.CreateCommand();
        // favorite is stored as 0 or 1, so DESC puts favourites first, then names sort without
        // regard to letter case.
        cmd.CommandText = "SELECT * FROM host_profiles ORDER BY favorite DESC, name COLLATE NOCASE";
        return ReadAll(cmd);
    }

    public IReadOnlyList<HostProfile> Search(string? query)
    {
        // A null, empty or whitespace-only query means no filter, so the caller gets the same
        // result as List.
        if (string.IsNullOrWhiteSpace(query))
        {
            return List();
        }

        using var cmd = _db.CreateCommand();
        cmd.CommandText =
            "SELECT * FROM host_profiles " +
            "WHERE name LIKE $q OR hostname LIKE $q OR username LIKE $q OR tags LIKE $q OR group_name LIKE $q " +
            "ORDER BY favorite DESC, name COLLATE NOCASE";
        // One parameter serves all five columns. The trimmed query is wrapped for a substring
        // match, so " web " becomes "%web%". Any % or _ the user types still acts as a LIKE
        // wildcard.
        cmd.Parameters.AddWithValue("$q", "%" + query.Trim() + "%");
        return ReadAll(cmd);
    }

    public HostProfile? Get(string id)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT * FROM host_profiles WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        // An unknown id yields no rows, so the result is null.
        return ReadAll(cmd).FirstOrDefault();
    }

    public void Upsert(HostProfile p)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // A CreatedAt of 0 marks a profile that was never saved. Later saves keep the first value,
        // and the UPDATE branch leaves created_at alone anyway.
        if (p.CreatedAt == 0)
        {
            p.CreatedAt = now;
        }

        p.UpdatedAt = now;

        using var cmd = _db.CreateCommand();
        // The insert-or-update is keyed on id. The update list covers every column except id and
        // created_at, so a re-save cannot change either.
        cmd.CommandText = """
            INSERT INTO host_profiles(
                id,name,hostname,port,username,protocol,auth_method,password_secret_id,key_secret_id,passphrase_secret_id,
                jump_profile_id,group_name,tags,favorite,color,startup_directory,startup_command,keepalive_seconds,
                timeout_seconds,reconnect,terminal_profile,created_at,updated_at)
            VALUES($id,$name,$host,$port,$user,$proto,$auth,$pwd,$key,$pass,$jump,$group,$tags,$fav,$color,$sd,$sc,$ka,$to,$re,$tp,$c,$u)
            ON CONFLICT(id) DO UPDATE SET
                name=$name,hostname=$host,port=$port,username=$user,protocol=$proto,auth_method=$auth,
                password_secret_id=$pwd,key_secret_id=$key,passphrase_secret_id=$pass,jump_profile_id=$jump,
                group_name=$group,tags=$tags,favorite=$fav,color=$color,startup_directory=$sd,startup_command=$sc,
                keepalive_seconds=$ka,timeout_seconds=$to,reconnect=$re,terminal_profile=$tp,updated_at=$u
            """;
        cmd.Parameters.AddWithValue("$id", p.Id);
        cmd.Parameters.AddWithValue("$name", p.Name);
        cmd.Parameters.AddWithValue("$host", p.Hostname);
        cmd.Parameters.AddWithValue("$port", p.Port);
        cmd.Parameters.AddWithValue("$user", p.Username);
        // Protocol is stored in lower case while auth and reconnect keep the enum's own case.
        // ReadAll parses all three ignoring case, so each round-trips.
        cmd.Parameters.AddWithValue("$proto", p.Protocol.ToString().ToLowerInvariant());
        cmd.Parameters.AddWithValue("$auth", p.Auth.ToString());
        // Optional values become SQL NULL. ReadAll reads them back with "as string", which turns
        // DBNull into null.
        cmd.Parameters.AddWithValue("$pwd", (object?)p.PasswordSecretId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$key", (object?)p.KeySecretId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$pass", (object?)p.PassphraseSecretId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$jump", (object?)p.JumpProfileId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$group", (object?)p.Group ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$tags", p.Tags);
        // ReadAll treats only the value 1 as a favourite.
        cmd.Parameters.AddWithValue("$fav", p.Favorite ? 1 : 0);
        cmd.Parameters.AddWithValue("$color", (object?)p.Color ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$sd", (object?)p.StartupDirectory ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$sc", (object?)p.StartupCommand ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ka", p.KeepAliveSeconds);
        cmd.Parameters.AddWithValue("$to", p.TimeoutSeconds);
        cmd.Parameters.AddWithValue("$re", p.Reconnect.ToString());
        cmd.Parameters.AddWithValue("$tp", (object?)p.TerminalProfile ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$c", p.CreatedAt);
        cmd.Parameters.AddWithValue("$u", p.UpdatedAt);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Deleting an id that does not exist changes nothing and raises no error.
    /// </summary>
    public void Delete(string id)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "DELETE FROM host_profiles WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Fields are read by position, so the column order in the SELECT must stay host, port,
    /// key_type, sha256, key_base64, trusted_at. key_base64 is the only column allowed to be NULL.
    /// </summary>
    public IReadOnlyList<HostKeyRecord> ListHostKeys()
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT host,port,key_type,sha256,key_base64,trusted_at FROM host_keys";
        using var reader = cmd.ExecuteReader();
        var list = new List<HostKeyRecord>();
        while (reader.Read())
        {
            list.Add(new HostKeyRecord
            {
                Host = reader.GetString(0),
                Port = reader.GetInt32(1),
                KeyType = reader.GetString(2),
                Sha256Fingerprint = reader.GetString(3),
                KeyBase64 = reader.IsDBNull(4) ? null : reader.GetString(4),
                TrustedAtUnix = reader.GetInt64(5)
            });
        }

        return list;
    }

    public HostKeyRecord? GetHostKey(string host, int port)
    {
        using var cmd = _db.CreateCommand();
        // At most one key is kept per host and port pair, and the first matching row is returned.
        // With no match the method returns null.
        cmd.CommandText = "SELECT host,port,key_type,sha256,key_base64,trusted_at FROM host_keys WHERE host=$h AND port=$p";
        cmd.Parameters.AddWithValue("$h", host);
        cmd.Parameters.AddWithValue("$p", port);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        return new HostKeyRecord
        {
            Host = reader.GetString(0),
            Port = reader.GetInt32(1),
            KeyType = reader.GetString(2),
            Sha256Fingerprint = reader.GetString(3),
            KeyBase64 = reader.IsDBNull(4) ? null : reader.GetString(4),
            TrustedAtUnix = reader.GetInt64(5)
        };
    }

    /// <summary>
    /// Stores the presented key as trusted for its host and port, replacing any earlier key for
    /// that pair. trusted_at is reset to the current time on every call.
    /// </summary>
    public void TrustHostKey(PresentedHostKey presented)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText =
            "INSERT INTO host_keys(host,port,key_type,sha256,key_base64,trusted_at)\n" +
            "VALUES($h,$p,$t,$s,$k,$ts)\n" +
            "ON CONFLICT(host,port) DO UPDATE SET key_type=$t, sha256=$s, key_base64=$k, trusted_at=$ts";
        cmd.Parameters.AddWithValue("$h", presented.Host);
        cmd.Parameters.AddWithValue("$p", presented.Port);
        cmd.Parameters.AddWithValue("$t", presented.KeyType);
        // The fingerprint is normalised before it is stored, so later comparisons should use the
        // same normalisation.
        cmd.Parameters.AddWithValue("$s", HostKeyPolicy.NormalizeFingerprint(presented.Sha256Fingerprint));
        // The raw key bytes are optional. They are stored as Base64 text, or as NULL when absent.
        cmd.Parameters.AddWithValue("$k", presented.HostKey is null ? DBNull.Value : Convert.ToBase64String(presented.HostKey));
        cmd.Parameters.AddWithValue("$ts", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        cmd.ExecuteNonQuery();
    }

    public void ReplaceHostKey(PresentedHostKey presented) => TrustHostKey(presented);

    /// <summary>
    /// Columns are looked up by name, so the order produced by SELECT * does not matter. Enum text
    /// that fails to parse falls back to the enum's default value rather than throwing. The id
    /// column is assumed to be non-null.
    /// </summary>
    private static List<HostProfile> ReadAll(SqliteCommand cmd)
    {
        using var reader = cmd.ExecuteReader();
        var list = new List<HostProfile>();
        while (reader.Read())
        {
            list.Add(new HostProfile
            {
                Id = reader["id"].ToString()!,
                Name = reader["name"].ToString() ?? "",
                Hostname = reader["hostname"].ToString() ?? "",
                Port = Convert.ToInt32(reader["port"]),
                Username = reader["username"].ToString() ?? "",
                Protocol = Enum.TryParse<HostProtocol>(reader["protocol"].ToString(), ignoreCase: true, out var proto) ? proto : default,
                Auth = Enum.TryParse<AuthMethod>(reader["auth_method"].ToString(), ignoreCase: true, out var auth) ? auth : default,
                PasswordSecretId = reader["password_secret_id"] as string,
                KeySecretId = reader["key_secret_id"] as string,
                PassphraseSecretId = reader["passphrase_secret_id"] as string,
                JumpProfileId = reader["jump_profile_id"] as string,
                Group = reader["group_name"] as string,
                Tags = reader["tags"] as string ?? "",
                Favorite = Convert.ToInt32(reader["favorite"]) == 1,
                Color = reader["color"] as string,
                StartupDirectory = reader["startup_directory"] as string,
                StartupCommand = reader["startup_command"] as string,
                KeepAliveSeconds = Convert.ToInt32(reader["keepalive_seconds"]),
                TimeoutSeconds = Convert.ToInt32(reader["timeout_seconds"]),
                Reconnect = Enum.TryParse<ReconnectMode>(reader["reconnect"].ToString(), ignoreCase: true, out var re) ? re : default,
                TerminalProfile = reader["terminal_profile"] as string,
                CreatedAt = Convert.ToInt64(reader["created_at"]),
                UpdatedAt = Convert.ToInt64(reader["updated_at"])
            });
        }

        return list;
    }
}
