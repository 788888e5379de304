/*
 * Checks that SybaseConnectionString gives the real string and a masked one. Also checks that the
 * SybaseDBSettings copy constructor takes every value and refuses settings whose DatabaseType is
 * not Sybase.
 */
using GallaTor.Data.Common;
using Xunit;

namespace GallaTor.Data.Sybase.Tests;

public class SybaseSettingsTests {
    private static SybaseDBSettings NewSettings() =>
        new() { DataSource = "db1", Port = 5000, Database = "sales", Uid = "sa", Pwd = "secret", Charset = "utf8", LoginTimeOut = 30, CodePage = 850 };

    [Fact]
    public void ConnectionStringIsRealThroughGetConnectionStringAndMaskedThroughToString() {
        var settings = NewSettings();
        var connectionString = new SybaseConnectionString(settings);

        // CodePage 850 appears in neither string, and only Uid and Pwd are masked.
        Assert.Equal("Data Source=db1;Port=5000;Database=sales;Uid=sa;Pwd=secret;Charset=utf8;LoginTimeOut=30;", connectionString.GetConnectionString());
        Assert.Equal(SybaseConnectionString.BuildConnectionString(settings), connectionString.GetConnectionString());
        Assert.Equal("Data Source=db1;Port=5000;Database=sales;Uid=********;Pwd=********;Charset=utf8;LoginTimeOut=30;", connectionString.ToString());
        // The five-argument overload writes no Charset and gives LoginTimeOut=15.
        Assert.Equal("Data Source=db1;Port=5000;Database=sales;Uid=sa;Pwd=secret;LoginTimeOut=15;", SybaseConnectionString.BuildConnectionString("db1", 5000, "sales", "sa", "secret"));
    }

    [Fact]
    public void CopyTakesEverySybaseSetting() => Assert.Equivalent(NewSettings(), new SybaseDBSettings(NewSettings()), strict: true);

    [Fact]
    public void CopyRefusesSettingsOfAnotherDatabaseType() => Assert.Throws<DbSettingsMismatchException>(() => new SybaseDBSettings(new OtherSettings()));

    private sealed class OtherSettings : IDbSettings {
        public DatabaseType DatabaseType => DatabaseType.SqlServer;
    }
}
