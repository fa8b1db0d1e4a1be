/*
 * Count stores the instance count; every other kind stores per-instance property values.
 */
using System.Collections.Generic;

namespace dradaria.agent.module.GenericWMIModule.GenericMatrix
{
    public enum MatrixProcessingType
    {
        Invalid=0,
        Value,
        Count,
        Sum,
        List,
        Compare
    }
}
