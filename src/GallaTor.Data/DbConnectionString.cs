/*
 * Holds the server name, port and database name, which subclasses fill in through the protected
 * setters. One abstract method builds the string from a flag: GetConnectionString passes false for
 * the real string, and ToString passes true for the display form. The base constructor only
 * rejects null settings and does not keep them.
 */
using GallaTor.Data.Common;

namespace GallaTor.Data;

/// <summary>
/// A connection string: GetConnectionString gives the real one, ToString the one masked for display.
/// </summary>
public abstract class DbConnectionString {
    protected DbConnectionString(IDbSettings settings) {
        ArgumentNullException.ThrowIfNull(settings);
    }

    public string DBServerName { get; private set; } = string.Empty;
    public int DBServerPort { get; private set; }
    public string DatabaseName { get; private set; } = string.Empty;

    protected void SetDBServerName(string serverName) => DBServerName = serverName;
    protected void SetDBServerPort(int port) => DBServerPort = port;
    protected void SetDatabaseName(string databaseName) => DatabaseName = databaseName;

    public string GetConnectionString() => InternalGetConnectionString(false);

    public override string ToString() => InternalGetConnectionString(true);

    protected abstract string InternalGetConnectionString(bool secured);
}
