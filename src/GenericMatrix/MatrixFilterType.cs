/*
 * Lists the filter modes a matrix can be given.
 */
namespace dradaria.agent.module.GenericWMIModule.GenericMatrix
{
    public enum MatrixFilterType
    {
        Normal=0,
        RemoveHotFix
    }
}
