/*
 * Compaction modes given to compaction calls; Default is the only one.
 */
namespace GallaTor.Data.Common;

public enum DatabaseShrinkMode {
    Default
}
