/*
 * Lists matrix implementation methods; zero is Invalid, the default value.
 */
namespace dradaria.agent.module.GenericWMIModule.GenericMatrix
{
    public enum MatrixImplMethod
    {
        Invalid=0,
        Query,
        Registry
    }
}
