/*
 * Selects how FormWQLString escapes or quotes a constraint value.
 */
namespace dradaria.agent.module.GenericWMIModule.GenericMatrix
{
    public enum MatrixConstraintPaddingType
    {
        Nothing=0,
        DoubleQuote,
        Path,
        PathAndQuotes,
        Invalid
    }
}
