using Microsoft.Data.Sqlite;
using AltaRo;

namespace LandeRia.Storage;

/// <summary>管理 DB をトランザクション付きで操作する。</summary>
public sealed class BrilevioSqliteGateway : IBrilevioDbGateway
{
    private readonly SqliteConnection _connection;
    private SqliteTransaction? _transaction;

    public BrilevioSqliteGateway(SqliteConnection connection) =>
        _connection = connection ?? throw new ArgumentNullException(nameof(connection));

    public int ReadVersion()
    {
        using var cmd = Command("PRAGMA user_version;");
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public void WriteVersion(int version)
    {
        if (version < 0) throw new ArgumentOutOfRangeException(nameof(version));
        Execute($"PRAGMA user_version = {version};");
    }

    public void Execute(string sql)
    {
        using var cmd = Command(sql);
        cmd.ExecuteNonQuery();
    }

    public IBrilevioDbTransaction BeginTransaction()
    {
        if (_transaction is not null) throw new InvalidOperationException("Transaction already active.");
        _transaction = _connection.BeginTransaction();
        return new Scope(this, _transaction);
    }

    private SqliteCommand Command(string sql)
    {
        var c = _connection.CreateCommand();
        c.CommandText = sql;
        // This is null when no scope is open, so the command then runs outside any transaction.
        c.Transaction = _transaction;
        return c;
    }

    private sealed class Scope : IBrilevioDbTransaction
    {
        private readonly BrilevioSqliteGateway _owner;
        private SqliteTransaction? _transaction;
        private bool _committed;

        public Scope(BrilevioSqliteGateway owner, SqliteTransaction transaction)
        {
            _owner = owner;
            _transaction = transaction;
        }

        public void Commit()
        {
            _transaction?.Commit();
            _committed = true;
        }

        public void Dispose()
        {
            // Swapping the field to null makes a second Dispose a no-op, and also makes a later
            // Commit do nothing.
            var transaction = Interlocked.Exchange(ref _transaction, null);
            if (transaction is null) return;
            try { if (!_committed) transaction.Rollback(); }
            finally { transaction.Dispose(); _owner._transaction = null; }
        }
    }
}
