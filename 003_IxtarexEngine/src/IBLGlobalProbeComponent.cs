/*
 * Empty probe subtype that the IBL manager keeps as its single global fallback.
 */
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    [Component( "Graphics/Lighting/IBL Probe (Global)", true )]
    [KeepInHeadlessMode( false )]
    public class IBLGlobalProbeComponent : IBLProbeComponent
    {
    }
}
