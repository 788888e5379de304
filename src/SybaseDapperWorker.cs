/*
 * Provides the Sybase ASE side of the Dapper-based database worker. It creates AseConnection and
 * AseCommand objects, and it clears the connection pool after validation or open failures. Its
 * constructors resolve the default timeout and code page. A code page that the runtime does not
 * list causes the legacy code-page encoding provider to be registered. Commands are built by hand
 * from anonymous or plain parameter objects. When a positive timeout is set, cancellation is
 * wrapped in linked token sources. Database compaction is not supported.
 */
using AdoNetCore.AseClient;
using Dapper;
using System.Data;
using System.Data.Common;

using System.Text;
using GallaTor.Data.Common;
using GallaTor.Monitoring;
using GallaTor.Extensions;

namespace GallaTor.Data.Sybase;

public abstract class SybaseDapperWorker : DapperDBWorker {

    /// <summary>
    /// This constructor takes both the timeout and the code page from the settings with no schema.
    /// The schema overloads default the timeout to 15 and the code page to 0 unless these are
    /// given.
    /// </summary>
    protected SybaseDapperWorker(SybaseDBSettings settings, IServiceProvider serviceProvider)
        : this(settings, serviceProvider, settings.LoginTimeOut, string.Empty, settings.CodePage) {
    }

    protected SybaseDapperWorker(SybaseDBSettings settings, IServiceProvider serviceProvider, string schema)
        : this(settings, serviceProvider, 15, schema, 0) {
    }

    protected SybaseDapperWorker(SybaseDBSettings settings, IServiceProvider serviceProvider, int defaultTimeOut, string schema)
        : this(settings, serviceProvider, defaultTimeOut, schema, 0) {
    }

    protected SybaseDapperWorker(SybaseDBSettings settings, IServiceProvider serviceProvider, string schema, int codePage)
        : this(settings, serviceProvider, 15, schema, codePage) {
    }

    protected SybaseDapperWorker(SybaseDBSettings settings, IServiceProvider serviceProvider, int defaultTimeOut, string schema, int codePage)
        : base(DatabaseType.Sybase, new SybaseConnectionString(settings), serviceProvider, defaultTimeOut, schema) {
        // A zero or negative code page skips the check. Otherwise, if no listed encoding has that
        // code page number, the legacy provider is registered so that the encoding can be resolved
        // later.
        if (codePage > 0) {
            bool found = false;
            foreach (var encoding in Encoding.GetEncodings()) {
                if (encoding.CodePage == codePage) {
                    found = true;
                }
            }

            if (!found) {
                // Special encodings behavior in .NET Core
                // https://docs.microsoft.com/en-us/dotnet/api/system.text.encoding.getencoding?view=netframework-4.7.2#remarks
                //        "Note: To handle legacy encodings in .NET Core apps, users will need to call the new
                //        EncodingProvider.RegisterProvider() method as stated earlier in this article."
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            }
        }
    }

    /// <summary>
    /// The availability check runs before any connection object is created.
    /// </summary>
    protected override IDbConnection CreateDbConnection(string cnxString) {
        CheckDBAvailability();
        return new AseConnection(cnxString);
    }

    protected override async Task<IDbConnection> CreateDbConnectionAsync(string cnxString, CancellationToken cancellationToken = default) {
        await CheckDBAvailabilityAsync(cancellationToken);
        return new AseConnection(cnxString);
    }

    /// <summary>
    /// Every failed validation on an AseConnection clears the pool and resets state;
    /// ShouldClearPool is not consulted here. The warning records the exception HResult and the
    /// database name.
    /// </summary>
    protected override void OnConnectionValidationFailed(IDbConnection dbCnx, Exception exception) {
        // NOTE: Don't assume the underlying DB engine uses connection pooling.
        // The user of this class might be managing {Connection Lifetime} manually.
        if (dbCnx is AseConnection aseCnx) {
            aseCnx.ClearPool();
            ResetConnectionState();
            LogWarning(CB_Data_Sybase.SybaseDapperWorker_SqlPoolCleared_Warning.ToFormat(exception.HResult, DatabaseName));
        }
    }

    protected override Task OnConnectionValidationFailedAsync(IDbConnection dbCnx, Exception exception, CancellationToken cancellationToken) {
        // NOTE: Don't assume the underlying DB engine uses connection pooling.
        // The user of this class might be managing {Connection Lifetime} manually.
        if (dbCnx is AseConnection aseCnx) {
            aseCnx.ClearPool();
            ResetConnectionState();
            LogWarning(CB_Data_Sybase.SybaseDapperWorker_SqlPoolCleared_Warning.ToFormat(exception.HResult, DatabaseName));
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Unlike the validation path, an open failure clears the pool only for the exception kinds
    /// that ShouldClearPool accepts. The warning also includes the attempt number and the attempt
    /// limit.
    /// </summary>
    protected override void OnConnectionOpenFailed(IDbConnection dbCnx, Exception exception, int attempt, int maxAttempts) {
        // NOTE: Don't assume the underlying DB engine uses connection pooling.
        // The user of this class might be managing {Connection Lifetime} manually.
        if (dbCnx is AseConnection aseCnx && ShouldClearPool(exception)) {
            aseCnx.ClearPool();
            ResetConnectionState();
            LogWarning(CB_Data_Sybase.SybaseDapperWorker_SqlPoolClearedWithAttempts_Warning.ToFormat(exception.HResult, DatabaseName, attempt, maxAttempts));
        }
    }

    protected override Task OnConnectionOpenFailedAsync(IDbConnection dbCnx, Exception exception, int attempt, int maxAttempts, CancellationToken cancellationToken) {
        // NOTE: Don't assume the underlying DB engine uses connection pooling.
        // The user of this class might be managing {Connection Lifetime} manually.
        if (dbCnx is AseConnection aseCnx && ShouldClearPool(exception)) {
            aseCnx.ClearPool();
            ResetConnectionState();
            LogWarning(CB_Data_Sybase.SybaseDapperWorker_SqlPoolClearedWithAttempts_Warning.ToFormat(exception.HResult, DatabaseName, attempt, maxAttempts));
        }

        return Task.CompletedTask;
    }

    [CLSCompliant(false)]
    protected override DbCommand CreateDbCommand(IDbConnection dbCnx, CommandDefinition command)  {
            // The connection must be an AseConnection and any transaction an AseTransaction, or
            // the casts throw.
            var aseCnx = (AseConnection)dbCnx;
            // A missing command timeout falls back to DefaultTimeOut, and a missing command type
            // falls back to Text.
            var aseCommand = new AseCommand(command.CommandText, aseCnx, (AseTransaction?)command.Transaction) {
                CommandTimeout = command.CommandTimeout ?? DefaultTimeOut,
                CommandType = command.CommandType.GetValueOrDefault(CommandType.Text)
            };
            if (command.Parameters is not null) {
                var parametersType = command.Parameters.GetType();
                // DynamicParameters objects are rejected. Only objects whose public properties
                // carry the values can be mapped.
                if (typeof(DynamicParameters).IsAssignableFrom(parametersType)) {
                    throw new NotSupportedException(CB_Data_Sybase.SybaseDapperWorker_CreateDbCommand_NotSupportedException);
                }
                var properties = parametersType.GetProperties();

                // Each public property becomes a parameter named with "@" plus the property name.
                // For example, new { Id = 5, Name = (string)null } gives @Id = 5 and @Name =
                // DBNull.Value.
                foreach (var property in properties) {
                    var value = property.GetValue(command.Parameters);
                    aseCommand.Parameters.Add(new AseParameter($"@{property.Name}", value ?? DBNull.Value));
                }
            }

            return aseCommand;
        }

    [CLSCompliant(false)]
    protected override EffectiveCommandContext CreateEffectiveCommand(CommandDefinition command, CancellationToken cancellationToken = default) {
        // A null or non-positive timeout returns the command unchanged, with no token sources
        // attached.
        if (command.CommandTimeout is null) {
            return new EffectiveCommandContext(command, null);
        }

        int timeoutSeconds = command.CommandTimeout.Value;
        if (timeoutSeconds <= 0) {
            return new EffectiveCommandContext(command, null);
        }

        // The timeout source cancels after the command's own timeout, for example 30 seconds. The
        // linked source then fires on that, on the command's token or on the caller's token,
        // whichever comes first.
        CancellationTokenSource timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
#pragma warning disable CA2000 // Dispose objects before losing scope
        CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
            [command.CancellationToken, cancellationToken, timeoutCts.Token]);
#pragma warning restore CA2000 // Dispose objects before losing scope
        CommandDefinition effectiveCommand = new CommandDefinition(
            commandText: command.CommandText,
            parameters: command.Parameters,
            transaction: command.Transaction,
            commandTimeout: command.CommandTimeout,
            commandType: command.CommandType,
            flags: command.Flags,
            cancellationToken: linkedCts.Token
        );

        // Both sources travel inside the context with the rebuilt command, so they outlive this
        // method.
        return new EffectiveCommandContext(effectiveCommand, [timeoutCts, linkedCts]);
    }

    protected override bool InternalCompactDatabase(DatabaseShrinkMode shrinkMode, int shrinkTimeOut, TickProgress progress) {
        // Both the sync and async compaction calls always throw NotSupportedException.
        throw new NotSupportedException(CB_Data_Sybase.SybaseDapperWorker_InternalCompactDatabase_NotSupportedException);
    }

    protected override Task<bool> InternalCompactDatabaseAsync(DatabaseShrinkMode shrinkMode, int shrinkTimeOut, TickProgress progress, CancellationToken cancellationToken = default) {
        throw new NotSupportedException(CB_Data_Sybase.SybaseDapperWorker_InternalCompactDatabaseAsync_NotSupportedException);
    }

    /// <summary>
    /// ASE errors and timeouts clear the pool. Cancellation and every other exception leave the
    /// pool untouched.
    /// </summary>
    private static bool ShouldClearPool(Exception exception) => exception switch {
        AseException => true,
        TimeoutException => true,
        OperationCanceledException => false,
        _ => false
    };
}
