/*
 * Runs Dapper queries and commands on connections made by subclasses, which also supply the
 * failure handlers, how commands are built and compaction. Each query or command call opens a
 * fresh connection through OpenConnection or OpenConnectionAsync, runs one command and disposes
 * the connection when it returns. Sync and async calls share the _connectionValidated flag, so
 * "select 1" runs once per worker until a call succeeds, and again after ResetConnectionState.
 * Compaction calls forward to the abstract methods.
 */
using System.Data;
using System.Data.Common;
using Dapper;
using GallaTor.Monitoring;
using Microsoft.Extensions.Logging;

namespace GallaTor.Data.Common;

/// <summary>
/// Runs Dapper calls, each on a connection of its own that it disposes. Opening is tried up to three
/// times; the first connection opened after construction or ResetConnectionState is validated with
/// "select 1".
/// </summary>
public abstract class DapperDBWorker {
    /// <summary>
    /// Counts every try, the first included: with 3, a failing open reaches OnConnectionOpenFailed
    /// with attempts 1, 2 and 3, and then the third exception is rethrown.
    /// </summary>
    private const int MaxOpenAttempts = 3;
    private const string ValidationQuery = "select 1";

    private readonly DbConnectionString _connectionString;
    private readonly ILogger? _logger;
    private bool _connectionValidated;

    protected DapperDBWorker(DatabaseType databaseType, DbConnectionString connectionString, IServiceProvider serviceProvider, int defaultTimeOut, string schema) {
        ArgumentNullException.ThrowIfNull(serviceProvider);
        DatabaseType = databaseType;
        _connectionString = connectionString;
        // The logger is optional: with no ILoggerFactory registered, _logger stays null and
        // LogWarning does nothing. The category is the runtime type, so a subclass logs under its
        // own name.
        _logger = (serviceProvider.GetService(typeof(ILoggerFactory)) as ILoggerFactory)?.CreateLogger(GetType());
        DefaultTimeOut = defaultTimeOut;
        Schema = schema;
    }

    public DatabaseType DatabaseType { get; }
    public string DatabaseName => _connectionString.DatabaseName;
    public int DefaultTimeOut { get; }
    public string Schema { get; }

    public IEnumerable<T> Query<T>(CommandDefinition command) {
        using var dbCnx = OpenConnection();
        // Dapper buffers rows by default, so the whole result is read before the using disposes
        // the connection.
        return dbCnx.Query<T>(command);
    }

    public int Execute(CommandDefinition command) {
        using var dbCnx = OpenConnection();
        return dbCnx.Execute(command);
    }

    public async Task<IEnumerable<T>> QueryAsync<T>(CommandDefinition command, CancellationToken cancellationToken = default) {
        // Created before the connection and disposed after it, since using declarations unwind in
        // reverse order; whatever the context owns stays alive for the whole query.
        using var context = CreateEffectiveCommand(command, cancellationToken);
        using var dbCnx = await OpenConnectionAsync(cancellationToken);
        // Runs context.Command, not the given command, so changes the subclass made to it apply;
        // the cancellationToken argument itself only reaches the open step here.
        return await dbCnx.QueryAsync<T>(context.Command);
    }

    public DataTable GetDataTable(CommandDefinition command) {
        using var dbCnx = OpenConnection();
        // The subclass builds this command, not Dapper, so parameters are handled its way. The
        // tests show plain object properties becoming parameters and DynamicParameters being
        // refused.
        using var dbCommand = CreateDbCommand(dbCnx, command);
        using var reader = dbCommand.ExecuteReader();
        var table = new DataTable();
        // Load reads every row before the reader, command and connection are disposed.
        table.Load(reader);
        return table;
    }

    public bool CompactDatabase(DatabaseShrinkMode shrinkMode, int shrinkTimeOut, TickProgress progress) => InternalCompactDatabase(shrinkMode, shrinkTimeOut, progress);

    public Task<bool> CompactDatabaseAsync(DatabaseShrinkMode shrinkMode, int shrinkTimeOut, TickProgress progress, CancellationToken cancellationToken = default) =>
        InternalCompactDatabaseAsync(shrinkMode, shrinkTimeOut, progress, cancellationToken);

    protected abstract IDbConnection CreateDbConnection(string cnxString);
    protected abstract Task<IDbConnection> CreateDbConnectionAsync(string cnxString, CancellationToken cancellationToken = default);
    protected abstract void OnConnectionValidationFailed(IDbConnection dbCnx, Exception exception);
    protected abstract Task OnConnectionValidationFailedAsync(IDbConnection dbCnx, Exception exception, CancellationToken cancellationToken);
    protected abstract void OnConnectionOpenFailed(IDbConnection dbCnx, Exception exception, int attempt, int maxAttempts);
    protected abstract Task OnConnectionOpenFailedAsync(IDbConnection dbCnx, Exception exception, int attempt, int maxAttempts, CancellationToken cancellationToken);
    protected abstract DbCommand CreateDbCommand(IDbConnection dbCnx, CommandDefinition command);
    protected abstract EffectiveCommandContext CreateEffectiveCommand(CommandDefinition command, CancellationToken cancellationToken = default);
    protected abstract bool InternalCompactDatabase(DatabaseShrinkMode shrinkMode, int shrinkTimeOut, TickProgress progress);
    protected abstract Task<bool> InternalCompactDatabaseAsync(DatabaseShrinkMode shrinkMode, int shrinkTimeOut, TickProgress progress, CancellationToken cancellationToken = default);

    /// <summary>
    /// Throws when the connection string names no server or no database, before any connection is made.
    /// </summary>
    protected void CheckDBAvailability() {
        // Whitespace counts as missing. For example, a Database of "" throws here.
        if (string.IsNullOrWhiteSpace(_connectionString.DBServerName) || string.IsNullOrWhiteSpace(_connectionString.DatabaseName)) {
            throw new InvalidOperationException($"The {DatabaseType} database is not available: its connection string names no server or no database.");
        }
    }

    protected Task CheckDBAvailabilityAsync(CancellationToken cancellationToken) {
        // The token is checked first, so a cancelled call throws OperationCanceledException rather
        // than the availability error.
        cancellationToken.ThrowIfCancellationRequested();
        CheckDBAvailability();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Makes the next connection opened be validated again.
    /// </summary>
    protected void ResetConnectionState() => _connectionValidated = false;

    /// <summary>
    /// The message is passed as an argument, not as the template, so braces inside it are not read
    /// as placeholders.
    /// </summary>
    protected void LogWarning(string message) => _logger?.LogWarning("{Message}", message);

    private IDbConnection OpenConnection() {
        // There is no exit condition: the loop ends only by returning a connection or rethrowing.
        for (int attempt = 1; ; attempt++) {
            // Each try builds a new connection object; failed ones are disposed, never reused.
            var dbCnx = CreateDbConnection(_connectionString.GetConnectionString());
            try {
                dbCnx.Open();
            }
            catch (Exception exception) {
                // The handler runs before Dispose, so it still sees the failed connection.
                OnConnectionOpenFailed(dbCnx, exception, attempt, MaxOpenAttempts);
                dbCnx.Dispose();
                if (attempt == MaxOpenAttempts) {
                    // A bare throw keeps the last attempt's exception and stack trace; earlier
                    // exceptions reach only the handler.
                    throw;
                }
                continue;
            }

            // A failed validation is not retried and leaves the flag false, so the next call
            // validates again.
            if (!_connectionValidated) {
                try {
                    dbCnx.Execute(ValidationQuery);
                }
                catch (Exception exception) {
                    OnConnectionValidationFailed(dbCnx, exception);
                    dbCnx.Dispose();
                    throw;
                }
                // Set only after the query succeeds.
                _connectionValidated = true;
            }
            return dbCnx;
        }
    }

    private async Task<DbConnection> OpenConnectionAsync(CancellationToken cancellationToken) {
        for (int attempt = 1; ; attempt++) {
            // The cast needs CreateDbConnectionAsync to return a DbConnection, for OpenAsync and
            // DisposeAsync; any other IDbConnection throws InvalidCastException.
            var dbCnx = (DbConnection)await CreateDbConnectionAsync(_connectionString.GetConnectionString(), cancellationToken);
            try {
                await dbCnx.OpenAsync(cancellationToken);
            }
            catch (Exception exception) {
                await OnConnectionOpenFailedAsync(dbCnx, exception, attempt, MaxOpenAttempts, cancellationToken);
                await dbCnx.DisposeAsync();
                if (attempt == MaxOpenAttempts) {
                    throw;
                }
                continue;
            }

            if (!_connectionValidated) {
                try {
                    // The token is passed in, so the validation query can be cancelled too.
                    await dbCnx.ExecuteAsync(new CommandDefinition(ValidationQuery, cancellationToken: cancellationToken));
                }
                catch (Exception exception) {
                    await OnConnectionValidationFailedAsync(dbCnx, exception, cancellationToken);
                    await dbCnx.DisposeAsync();
                    throw;
                }
                _connectionValidated = true;
            }
            return dbCnx;
        }
    }
}
