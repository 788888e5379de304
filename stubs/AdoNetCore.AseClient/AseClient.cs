// Stand-in for the AdoNetCore.AseClient package, which no registry here serves: it holds only what
// SybaseDapperWorker calls and hands the SQL on to SQLite. The SQLite database file is the Sybase
// connection string's Database value; the other keys are read and ignored.
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace AdoNetCore.AseClient;

public sealed class AseConnection(string connectionString) : SqliteConnection(ToSqlite(connectionString)) {
    public override void Open() {
        try {
            base.Open();
        }
        catch (SqliteException exception) {
            throw new AseException(exception.Message, exception);
        }
    }

    public void ClearPool() => ClearPool(this);

    private static string ToSqlite(string connectionString) {
        var sybase = new DbConnectionStringBuilder { ConnectionString = connectionString };
        return new SqliteConnectionStringBuilder { DataSource = (string)sybase["Database"] }.ToString();
    }
}

public sealed class AseCommand : SqliteCommand {
    // The stand-in makes no AseTransaction, so the transaction is always null and left unused.
    public AseCommand(string commandText, AseConnection connection, AseTransaction? transaction) : base(commandText, connection) {
    }
}

public sealed class AseParameter(string parameterName, object value) : SqliteParameter(parameterName, value);

/// <summary>Only the type exists: the stand-in opens no Sybase transaction.</summary>
public abstract class AseTransaction : DbTransaction;

public sealed class AseException(string message, Exception innerException) : DbException(message, innerException);
