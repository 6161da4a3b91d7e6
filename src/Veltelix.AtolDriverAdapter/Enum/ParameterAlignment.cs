/*
 * Text alignment choices, numbered 0 to 2 from left to right.
 */
namespace Veltelix.AtolDriverAdapter.Enum
{
    public enum ParameterAlignment
    {
        LibfptrAlignmentLeft = 0,
        LibfptrAlignmentCenter = 1,
        LibfptrAlignmentRight = 2,
    }
}
