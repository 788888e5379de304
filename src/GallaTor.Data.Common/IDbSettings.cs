namespace GallaTor.Data.Common;

/// <summary>
/// Settings of one database; the type tells which worker they are for.
/// </summary>
public interface IDbSettings {
    DatabaseType DatabaseType { get; }
}
