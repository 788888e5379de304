namespace GallaTor.Data.Common;

/// <summary>
/// Thrown when settings of one database type are handed to code written for another.
/// </summary>
public sealed class DbSettingsMismatchException(string message) : Exception(message) {
    public static void ThrowIfMismatch(DatabaseType expected, IDbSettings settings) {
        ArgumentNullException.ThrowIfNull(settings);
        if (settings.DatabaseType != expected) {
            throw new DbSettingsMismatchException($"Expected {expected} settings but got {settings.DatabaseType} settings.");
        }
    }
}
