using System.Threading;
using System.Threading.Tasks;

namespace Ixtarex.OnlinePlatform
{
    //version:1
    //file_checksum:8b5fc33
    /// <summary>
    /// Abstraction of a service provided by a session.
    /// </summary>
    public abstract class Service
    {
        /// <summary>
        /// Associated session.
        /// </summary>
        public Session Session { get; internal set; }

        /// <summary>
        /// Federation object owned by the session.
        /// </summary>
        protected Federation Federation { get { return Session.Federation; } }

        /// <summary>
        /// Cancellation token used by the session.
        /// </summary>
        protected CancellationToken CancellationToken { get { return Session.CancellationToken; } }

        /// <summary>
        /// Execute a JSON request.
        /// </summary>
        /// <param name="request">Request to send.</param>
        /// <param name="ct">A cancellation token.</param>
        /// <returns>Returns the Json response.</returns>
        protected Task<JsonResponse> JsonRequest(FedRequestMessage request, CancellationToken ct)
        {
            // All service JSON calls go through the session, so every service shares its transport
            // and error handling.
            return Session.JsonRequest(request, ct);
        }
    }
}
