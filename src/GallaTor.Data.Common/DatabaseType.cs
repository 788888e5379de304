/*
 * Database kinds, which settings and workers compare to make sure they match.
 */
namespace GallaTor.Data.Common;

public enum DatabaseType {
    SqlServer,
    Sybase
}
