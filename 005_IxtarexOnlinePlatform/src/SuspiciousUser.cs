/*
 * Holds a credential, a few identifier strings, an integer and a single-precision cheat factor as
 * plain settable properties.
 */
using System;

namespace Ixtarex.OnlinePlatform
{
    public class SuspiciousUser
    {
        public Credential Anonymous { get; set; }
        public Int32 GGI { get; set; }
        public String Version { get; set; }
        public String ClientId { get; set; }
        public String Environnement { get; set; }
        public Single CheatFactor { get; set; }
    }
}
