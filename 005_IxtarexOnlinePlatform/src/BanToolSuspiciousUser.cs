/*
 * Holds one suspicious account's credential, GGI, Version, ClientId and Environnement as settable
 * properties with no behavior.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
 
namespace Ixtarex.OnlinePlatform
{
    public class BanToolSuspiciousUser
    {
        public BanToolSuspiciousUser() { }
 
        public Credential Anonymous { get; set; }
 
        public int GGI { get; set; }
 
        public int Version { get; set; }
 
        public string ClientId { get; set; }
 
        public string Environnement { get; set; }
    }
}
