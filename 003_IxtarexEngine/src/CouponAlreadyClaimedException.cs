/*
 * Exception type that carries a message and an optional inner exception, adding no members of its
 * own.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;

namespace Ixtarex.Engine
{
    public class CouponAlreadyClaimedException : Exception
    {
        public CouponAlreadyClaimedException(string text, Exception innerException = null)
            : base(text, innerException)
        {
        }
    }
}
