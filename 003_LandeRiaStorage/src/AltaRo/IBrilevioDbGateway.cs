namespace AltaRo;

/// <summary>The database as the migration steps see it: fixed SQL, a schema version and a transaction.</summary>
public interface IBrilevioDbGateway
{
    int ReadVersion();
    void WriteVersion(int version);
    void Execute(string sql);
    IBrilevioDbTransaction BeginTransaction();
}

/// <summary>Disposing without Commit rolls the work back.</summary>
public interface IBrilevioDbTransaction : IDisposable
{
    void Commit();
}
