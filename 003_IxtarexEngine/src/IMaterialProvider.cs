using System;
using System.Collections.Generic;

namespace Ixtarex.Engine
{
    /// <summary>
    /// A component that renders with materials and says when its set of materials changes.
    /// </summary>
    public interface IMaterialProvider
    {
        IEnumerable<Material> Materials { get; }
        event EventHandler OnMaterialsChanged;
    }
}
