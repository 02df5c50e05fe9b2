using System.Collections.Generic;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Something that reports CRM pointcuts: a location with its data, fired after a delay.
    /// </summary>
    public interface IPointCut
    {
        void Pointcut(string pointcut, Dictionary<string, object> data, uint delay = 1);
    }
}
