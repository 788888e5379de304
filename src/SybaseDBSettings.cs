/*
 * Holds the Sybase connection settings as mutable properties and reports its database type as
 * always Sybase. The copy constructor accepts any IDbSettings, checks the reported type and then
 * copies every field from it.
 */
#pragma warning disable IDE1006
using System.Data.Common;

using GallaTor.Data.Common;
using GallaTor.Hosting;

namespace GallaTor.Data.Sybase;

public class SybaseDBSettings : IDbSettings, IApplicationSettings {
    /// <summary>
    /// The string properties start empty rather than null, and Port, LoginTimeOut and CodePage
    /// start at zero.
    /// </summary>
    public SybaseDBSettings() {
        DataSource = string.Empty;
        Database = string.Empty;
        Uid = string.Empty;
        Pwd = string.Empty;
        Charset = string.Empty;
    }

    /// <summary>
    /// A null argument throws. A non-Sybase type goes to
    /// DbSettingsMismatchException.ThrowIfMismatch.
    /// </summary>
    public SybaseDBSettings(IDbSettings dbSettings) {
        ArgumentNullException.ThrowIfNull(dbSettings);
        if (dbSettings.DatabaseType != DatabaseType.Sybase) {
            DbSettingsMismatchException.ThrowIfMismatch(DatabaseType.Sybase, dbSettings);
        }

        // This direct cast throws InvalidCastException if a different IDbSettings class reports
        // Sybase, so the argument must really be a SybaseDBSettings.
        var stronglyTypedSettings = (SybaseDBSettings)dbSettings;

        DataSource = stronglyTypedSettings.DataSource;
        Port = stronglyTypedSettings.Port;
        Database = stronglyTypedSettings.Database;
        Uid = stronglyTypedSettings.Uid;
        Pwd = stronglyTypedSettings.Pwd;
        Charset = stronglyTypedSettings.Charset;
        LoginTimeOut = stronglyTypedSettings.LoginTimeOut;
        CodePage = stronglyTypedSettings.CodePage;
    }

#pragma warning disable CA2227, CA1044
    public DatabaseType DatabaseType => DatabaseType.Sybase;
    public string DataSource { get; set; }
    public int Port { get; set; }
    public string Database { get; set; }
    public string Uid { get; set; }
    public string Pwd { get; set; }
    public string Charset { get; set; }
#pragma warning restore
    public int LoginTimeOut { get; set; }
    public int CodePage { get; set; }
}
