/*
 * Connective before each later constraint; anything but And yields OR.
 */
namespace dradaria.agent.module.GenericWMIModule.GenericMatrix
{
    public enum MatrixConstraintType
    {
        Invalid=0,
        And,
        Or
    }
}
