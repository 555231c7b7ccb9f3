/*
 * Runs SQL against a SQLite or MySQL database and keeps a text list of its table names. Each
 * public call opens its own connection through OpenAsync, which takes the connection string from
 * the options or else from an environment variable, and then picks the provider.
 * EnsureSchemaCachedAsync fills the shared cache that GetCachedSchema reads under a lock. A dry
 * run of ExecSqlAsync refreshes that cache and returns it with the SQL instead of running it,
 * while a real run executes the statement in a transaction.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using MySqlConnector;

namespace WeComMulti.Runtime.Services;

public sealed class SqlDbAgent : WeComMulti.Runtime.Abstractions.IDbAgent
{
    private readonly SqlDbAgentOptions _opt;
    private readonly Action<string>? _log;
    /// <summary>
    /// Holds the table listing. It stays null until EnsureSchemaCachedAsync runs, and becomes a
    /// hint text when no connection string is set.
    /// </summary>
    private string? _schemaCache;
    private readonly object _gate = new();

    public SqlDbAgent(SqlDbAgentOptions opt, Action<string>? log = null)
    {
        _opt = opt;
        _log = log;
    }

    public async Task EnsureSchemaCachedAsync(CancellationToken ct)
    {
        await using var conn = await OpenAsync(ct);
        if (conn is null)
        {
            _schemaCache = "(未配置数据库连接：设置 WECOM_AI_DB_DSN 或 runtime-host.json)";
            return;
        }

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("provider=" + conn.GetType().Name);
        if (conn is SqliteConnection)
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' ORDER BY name";
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                sb.AppendLine("table " + r.GetString(0));
        }
        else
        {
            await using var cmd = conn.CreateCommand();
            // The MySQL branch lists only tables of the current database and caps the result at
            // 200 rows; the SQLite branch has no cap.
            cmd.CommandText = "SELECT TABLE_NAME FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() ORDER BY TABLE_NAME LIMIT 200";
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                sb.AppendLine("table " + r.GetString(0));
        }

        lock (_gate)
            _schemaCache = sb.ToString();
        _log?.Invoke("DB schema cached, length=" + _schemaCache.Length);
    }

    public async Task<(bool ok, string detail)> ExecSqlAsync(string sql, bool dryRun, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(sql))
            return (false, "SQL 为空");

        await using var conn = await OpenAsync(ct);
        if (conn is null)
            return (false, "未配置数据库。请设置环境变量 WECOM_AI_DB_DSN 或 host 配置 connectionString。");

        if (dryRun)
        {
            // This opens a second connection inside EnsureSchemaCachedAsync, and the statement
            // itself is never sent to the database.
            await EnsureSchemaCachedAsync(ct);
            return (true, "dry-run OK\n" + _schemaCache + "\nSQL=" + sql);
        }

        await using var tx = await conn.BeginTransactionAsync(ct);
        try
        {
            await using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            var n = await cmd.ExecuteNonQueryAsync(ct);
            // Commit is reached only after the statement succeeds. Any exception triggers a
            // rollback whose own failure is swallowed, so the caller still gets the original error
            // message.
            await tx.CommitAsync(ct);
            return (true, $"exec OK, affected={n}");
        }
        catch (Exception ex)
        {
            try { await tx.RollbackAsync(ct); } catch { }
            return (false, "SQL 失败: " + ex.Message);
        }
    }

    public string? GetCachedSchema()
    {
        lock (_gate)
            return _schemaCache;
    }

    private async Task<DbConnection?> OpenAsync(CancellationToken ct)
    {
        var cs = _opt.ConnectionString;
        if (string.IsNullOrWhiteSpace(cs))
            cs = Environment.GetEnvironmentVariable(_opt.ConnectionEnv);
        if (string.IsNullOrWhiteSpace(cs))
            return null;

        var prov = _opt.Provider;
        // In auto mode, a string containing Server=, Uid= or User Id= (in any case) selects MySQL;
        // anything else, such as "Data Source=app.db", selects SQLite.
        if (prov.Equals("auto", StringComparison.OrdinalIgnoreCase))
            prov = cs.Contains("Server=", StringComparison.OrdinalIgnoreCase) ||
                   cs.Contains("Uid=", StringComparison.OrdinalIgnoreCase) ||
                   cs.Contains("User Id=", StringComparison.OrdinalIgnoreCase)
                ? "mysql"
                : "sqlite";

        var conn = prov.Equals("mysql", StringComparison.OrdinalIgnoreCase)
            ? (DbConnection)new MySqlConnection(cs)
            : new SqliteConnection(cs);
        // If opening fails, the connection is disposed and the exception is rethrown. ExecSqlAsync
        // calls this outside its try block, so the exception reaches its caller.
        try { await conn.OpenAsync(ct); }
        catch { await conn.DisposeAsync(); throw; }
        return conn;
    }
}
