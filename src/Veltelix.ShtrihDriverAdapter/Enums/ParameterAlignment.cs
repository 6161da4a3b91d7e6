/*
 * Left, center and right alignment choices numbered zero to two.
 */
namespace Veltelix.ShtrihDriverAdapter.Enums
{
    public enum ParameterAlignment
    {
        LibfptrAlignmentLeft = 0,
        LibfptrAlignmentCenter = 1,
        LibfptrAlignmentRight = 2
    }
}
