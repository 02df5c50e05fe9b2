/*
 * Declares an inspector that rates an HTTP exchange as Ok, Retry, Abort or ThrowException.
 */
using System;
using System.Net.Http;

namespace Ixtarex.OnlinePlatform
{
    public enum InspectionResult
    {
        Ok,
        Retry,
        Abort,
        ThrowException
    };

    public interface IResponseInspector
    {
        InspectionResult Inspect(ResponseInspectorState state, HttpRequestMessage request, HttpResponseMessage response, Exception exception);
        /// <summary>
        /// Returns a ResponseInspectorState, the type Inspect takes as its first argument.
        /// </summary>
        ResponseInspectorState GetInitialState();
    }
}
