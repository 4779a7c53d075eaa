namespace AltaRo;

/// <summary>
/// Numbered schema steps: step n brings the database to version n. Run applies, in order, each
/// step above the stored version, every one in its own transaction with its version number.
/// </summary>
public sealed class BrilevioDbMigration
{
    private readonly List<Action<IBrilevioDbGateway>> _steps = [];

    public int LatestVersion => _steps.Count;

    public BrilevioDbMigration AddStep(Action<IBrilevioDbGateway> step)
    {
        _steps.Add(step ?? throw new ArgumentNullException(nameof(step)));
        return this;
    }

    public void Run(IBrilevioDbGateway db)
    {
        for (var version = db.ReadVersion() + 1; version <= _steps.Count; version++)
        {
            using var transaction = db.BeginTransaction();
            _steps[version - 1](db);
            db.WriteVersion(version);
            transaction.Commit();
        }
    }
}
