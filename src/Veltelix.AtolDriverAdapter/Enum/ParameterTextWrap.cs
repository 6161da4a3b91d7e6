/*
 * Text wrapping modes: none, by words, or by characters, numbered 0 to 2.
 */
namespace Veltelix.AtolDriverAdapter.Enum
{
    public enum ParameterTextWrap
    {
        LibfptrTwNone = 0,
        LibfptrTwWords = 1,
        LibfptrTwChars = 2,
    }
}
