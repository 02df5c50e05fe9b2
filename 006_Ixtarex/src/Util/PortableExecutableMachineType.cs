/*
 * Machine kinds as numeric codes, with Native as zero.
 */
namespace Ixtarex.Util
{
    public enum PortableExecutableMachineType
    {
        Native = 0,
        x86 = 0x014c,
        Itanium = 0x0200,
        x64 = 0x8664,
    }

}
