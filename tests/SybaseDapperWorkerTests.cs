/*
 * Runs a SybaseDapperWorker subclass against a temporary file and checks queries, timeout
 * cancellation, DataTable parameters, open retries, validation, missing names, refused compaction
 * and code page registration. WarningLog serves as service provider, logger factory and logger at
 * once, so each warning the worker logs lands in one list that the tests count and search.
 */
using System.Data.Common;
using System.Text;
using AdoNetCore.AseClient;
using Dapper;
using GallaTor.Data.Common;
using Microsoft.Extensions.Logging;
using Xunit;

namespace GallaTor.Data.Sybase.Tests;

public sealed class SybaseDapperWorkerTests : IDisposable {
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own path from a fresh
    /// GUID.
    /// </summary>
    private readonly string _database = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.db");
    private readonly WarningLog _log = new();

    /// <summary>
    /// File.Delete does not throw when the file was never created, so tests that open no connection
    /// still clean up without error.
    /// </summary>
    public void Dispose() => File.Delete(_database);

    /// <summary>
    /// codePage defaults to 0; only the code page test passes 1252.
    /// </summary>
    private Worker NewWorker(string database, int codePage = 0) =>
        new(new SybaseDBSettings { DataSource = "localhost", Port = 5000, Database = database, Uid = "sa", Pwd = "secret", CodePage = codePage }, _log);

    [Fact]
    public async Task RunsQueriesAndCommands() {
        var worker = NewWorker(_database);
        worker.Execute(new CommandDefinition("create table names (name varchar(20))"));

        Assert.Equal(1, worker.Execute(new CommandDefinition("insert into names (name) values (@name)", new { name = "ann" })));
        Assert.Equal(["ann"], worker.Query<string>(new CommandDefinition("select name from names")));
        // count(*) comes back as a single int, so the expected sequence is [1].
        Assert.Equal([1], await worker.QueryAsync<int>(new CommandDefinition("select count(*) from names", commandTimeout: 30)));
    }

    [Fact]
    public async Task AsyncQueryIsCancelledWhenItsCommandTimeoutRunsOut() {
        var worker = NewWorker(_database);
        // Far more rows than can be read in one second; Dapper checks the token before each row.
        var slow = new CommandDefinition("with recursive n(i) as (select 1 union all select i + 1 from n where i < 30000000) select i from n", commandTimeout: 1);

        // ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => worker.QueryAsync<long>(slow));
    }

    [Fact]
    public void DataTableCommandTurnsPlainObjectPropertiesIntoParametersAndNullIntoDbNull() {
        // "@missing is null" gives SQLite integer 1, read as a long, hence 1L below.
        var table = NewWorker(_database).GetDataTable(new CommandDefinition("select @name as name, @missing is null as missing", new { name = "ann", missing = (string?)null }));

        Assert.Equal("ann", table.Rows[0]["name"]);
        Assert.Equal(1L, table.Rows[0]["missing"]);
    }

    [Fact]
    public void DataTableCommandRefusesDynamicParameters() {
        var exception = Assert.Throws<NotSupportedException>(() => NewWorker(_database).GetDataTable(new CommandDefinition("select 1", new DynamicParameters())));

        Assert.Contains("DynamicParameters", exception.Message);
    }

    [Fact]
    public async Task FailedOpenIsTriedThreeTimesClearingThePoolEachTimeThenThrows() {
        // No folder exists at that path, so every open fails.
        var worker = NewWorker(Path.Combine(_database, "no-such-folder", "names.db"));

        Assert.Throws<AseException>(() => worker.Execute(new CommandDefinition("select 1")));
        await Assert.ThrowsAsync<AseException>(() => worker.QueryAsync<int>(new CommandDefinition("select 1")));
        // The sync and async calls each make three attempts, 3 + 3 = 6 warnings: the first comes
        // from attempt 1 of the sync call, the last from attempt 3 of the async one.
        Assert.Equal(6, _log.Warnings.Count);
        Assert.Contains("attempt 1 of 3", _log.Warnings[0]);
        Assert.Contains("attempt 3 of 3", _log.Warnings[5]);
    }

    [Fact]
    public async Task FailedValidationClearsThePoolAndThrows() {
        // 4096 'x' bytes are not a SQLite database: opening succeeds, and the "select 1"
        // validation then fails.
        File.WriteAllText(_database, new string('x', 4096));
        var worker = NewWorker(_database);

        Assert.ThrowsAny<DbException>(() => worker.Execute(new CommandDefinition("select 1")));
        await Assert.ThrowsAnyAsync<DbException>(() => worker.QueryAsync<int>(new CommandDefinition("select 1")));
        // One warning per call, because validation is not retried, and the async call validates
        // again since the flag stayed false.
        Assert.Equal(2, _log.Warnings.Count);
        Assert.All(_log.Warnings, warning => Assert.Contains("validation failed", warning));
    }

    [Fact]
    public async Task MissingDatabaseNameIsStoppedBeforeAnyConnection() {
        var worker = NewWorker(string.Empty);

        Assert.Throws<InvalidOperationException>(() => worker.Execute(new CommandDefinition("select 1")));
        await Assert.ThrowsAsync<InvalidOperationException>(() => worker.QueryAsync<int>(new CommandDefinition("select 1")));
        // No warnings at all: the name check throws before any open attempt.
        Assert.Empty(_log.Warnings);
    }

    [Fact]
    public async Task CompactionIsRefused() {
        var worker = NewWorker(_database);

        Assert.Contains("not supported", Assert.Throws<NotSupportedException>(() => worker.CompactDatabase(DatabaseShrinkMode.Default, 60, _ => { })).Message);
        await Assert.ThrowsAsync<NotSupportedException>(() => worker.CompactDatabaseAsync(DatabaseShrinkMode.Default, 60, _ => { }));
    }

    [Fact]
    public void MissingCodePageRegistersTheCodePagesProvider() {
        // Constructing the worker is enough. GetEncoding(1252) works on .NET only once
        // CodePagesEncodingProvider is registered.
        NewWorker(_database, 1252);

        Assert.Equal(1252, Encoding.GetEncoding(1252).CodePage);
    }

    private sealed class Worker(SybaseDBSettings settings, IServiceProvider serviceProvider) : SybaseDapperWorker(settings, serviceProvider);

    /// <summary>
    /// Gives itself as the logger factory and keeps each warning logged.
    /// </summary>
    private sealed class WarningLog : IServiceProvider, ILoggerFactory, ILogger {
        public List<string> Warnings { get; } = [];

        /// <summary>
        /// Returns itself only for ILoggerFactory, and null for any other service.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType == typeof(ILoggerFactory) ? this : null;
        public ILogger CreateLogger(string categoryName) => this;
        public void AddProvider(ILoggerProvider provider) { }
        public void Dispose() { }
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) {
            if (logLevel == LogLevel.Warning) {
                Warnings.Add(formatter(state, exception));
            }
        }
    }
}
