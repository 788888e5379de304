/*
 * Builds Sybase connection strings as semicolon-separated key=value pairs in a fixed order: Data
 * Source, Port, Database, Uid, Pwd, an optional Charset and LoginTimeOut. The static overloads
 * chain to one builder. An instance keeps its settings and rebuilds the string on request through
 * InternalGetConnectionString, masking the user and password when asked. The constructor also
 * hands the server name, port and database name to the base class setters.
 */
using System.Globalization;
using System.Text;

namespace GallaTor.Data.Sybase;

public sealed class SybaseConnectionString : DbConnectionString {
    public SybaseConnectionString(SybaseDBSettings settings) : base(settings) {
        BuildConnectionString(settings);
        Settings = settings;
        SetDBServerName(settings.DataSource);
        SetDBServerPort(settings.Port);
        SetDatabaseName(settings.Database);
    }

    /// <summary>
    /// Kept so that InternalGetConnectionString can rebuild either the plain or the masked form
    /// later.
    /// </summary>
    private SybaseDBSettings Settings { get; init; }

    public static string BuildConnectionString(SybaseDBSettings settings) => BuildConnectionString(settings.DataSource, settings.Port, settings.Database, settings.Uid, settings.Pwd, settings.Charset, settings.LoginTimeOut);

    /// <summary>
    /// The short overloads fill in defaults: an omitted charset becomes empty, so its key is left
    /// out, and an omitted login timeout becomes 15.
    /// </summary>
    public static string BuildConnectionString(string dataSource, int port, string database, string uId, string pwd) => BuildConnectionString(dataSource, port, database, uId, pwd, string.Empty);
    public static string BuildConnectionString(string dataSource, int port, string database, string uId, string pwd, string charset) => BuildConnectionString(dataSource, port, database, uId, pwd, charset, 15);
    /// <summary>
    /// For example, ("srv", 5000, "db", "u", "p", "", 15) gives "Data
    /// Source=srv;Port=5000;Database=db;Uid=u;Pwd=p;LoginTimeOut=15;". Values are inserted
    /// verbatim, with no quoting or escaping.
    /// </summary>
    public static string BuildConnectionString(string dataSource, int port, string database, string uId, string pwd, string charset, int loginTimeOut) {
        StringBuilder bob = new StringBuilder();
        // The invariant culture keeps the formatting of the integer values the same whatever the
        // current culture is.
        bob.Append(CultureInfo.InvariantCulture, $"Data Source={dataSource};");
        bob.Append(CultureInfo.InvariantCulture, $"Port={port};");
        bob.Append(CultureInfo.InvariantCulture, $"Database={database};");
        bob.Append(CultureInfo.InvariantCulture, $"Uid={uId};");
        bob.Append(CultureInfo.InvariantCulture, $"Pwd={pwd};");
        // A null or empty charset drops the Charset key entirely rather than writing an empty
        // value.
        if (!string.IsNullOrEmpty(charset))
        {
            bob.Append(CultureInfo.InvariantCulture, $"Charset={charset};");
        }
        bob.Append(CultureInfo.InvariantCulture, $"LoginTimeOut={loginTimeOut};");

        return bob.ToString();
    }

    /// <summary>
    /// With secured set to true, Uid and Pwd come back as asterisks, and every other key matches
    /// the plain string.
    /// </summary>
    protected override string InternalGetConnectionString(bool secured) {
        return InternalBuildConnectionString(Settings.DataSource, Settings.Port, Settings.Database, Settings.Uid, Settings.Pwd, Settings.Charset, Settings.LoginTimeOut, secured);
    }

    private static string InternalBuildConnectionString(string dataSource, int port, string database, string uId, string pwd, string charset, int loginTimeOut, bool secured) {
        // Only the local copies of the credentials are replaced, so the stored settings keep their
        // real values.
        if (secured) {
            uId = "********";
            pwd = "********";
        }

        StringBuilder bob = new StringBuilder();
        bob.Append(CultureInfo.InvariantCulture, $"Data Source={dataSource};");
        bob.Append(CultureInfo.InvariantCulture, $"Port={port};");
        bob.Append(CultureInfo.InvariantCulture, $"Database={database};");
        bob.Append(CultureInfo.InvariantCulture, $"Uid={uId};");
        bob.Append(CultureInfo.InvariantCulture, $"Pwd={pwd};");
        if (!string.IsNullOrEmpty(charset)) {
            bob.Append(CultureInfo.InvariantCulture, $"Charset={charset};");
        }
        bob.Append(CultureInfo.InvariantCulture, $"LoginTimeOut={loginTimeOut};");

        return bob.ToString();
    }
}
