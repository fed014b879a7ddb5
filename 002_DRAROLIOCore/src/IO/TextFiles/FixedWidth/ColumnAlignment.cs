/*
 * Lists the two alignments, Left and Right, numbered 0 and 1.
 */
namespace DRAROLIO.Core.IO.TextFiles.FixedWidth
{
    public enum ColumnAlignment
    {
        Left,
        Right
    }
}
