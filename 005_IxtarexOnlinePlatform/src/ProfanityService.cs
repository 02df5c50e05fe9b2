using System.Threading.Tasks;

namespace Ixtarex.OnlinePlatform
{
    using System.Threading;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// For Titles to get a list of unsafe or banned words and to filter messages by banned words.
    /// Each App has a list of profane words that can be found in Roles.Admin profile Section. The words can be added or removed by using this service.
    /// </summary>
    public class ProfanityService : Service
    {
        /// <summary>
        /// Adds the word.
        /// </summary>
        /// <returns>The word.</returns>
        /// <param name="word">The word to add.</param>
        /// <param name="language">The language of the word.</param>
        /// <param name="isBadWord">If word is a bad word and will be filtered.</param>
        /// <param name="ct">Cancellation token.</param>
        /// <see cref="Ixtarex.OnlinePlatform.OnlineRequestFailedException">onlineRequestFailedException</see>
        public async Task AddWord(string word, string language, bool isBadWord, CancellationToken ct)
        {
            // The response body is ignored; only failure matters, surfaced as an exception from
            // JsonRequest.
            using (var request = ProfanityApi.AddWord(this.Session, word, language, isBadWord))
            {
                await this.Session.JsonRequest(request, ct);
            }
        }

        /// <summary>
        /// Removes the word.
        /// </summary>
        /// <returns>The word.</returns>
        /// <param name="word">The word to remove.</param>
        /// <param name="language">The language of the word.</param>
        /// <param name="ct">Cancellation token.</param>
        public async Task RemoveWord(string word, string language, CancellationToken ct)
        {
            // No local check that the word exists; the backend decides the outcome.
            using (var request = ProfanityApi.RemoveWord(this.Session, word, language))
            {
                await this.Session.JsonRequest(request, ct);
            }
        }

        /// <summary>
        /// Shows the words.
        /// </summary>
        /// <returns>Returns the bad words list.</returns>
        /// <param name="ct">Cancellation token.</param>
        public async Task<Profanity> ShowWords(CancellationToken ct)
        {
            using (var request = ProfanityApi.ShowWords(this.Session))
            {
                var response = await this.Session.JsonRequest(request, ct);
                // A response that is not a JSON object gives Profanity a null token.
                return new Profanity(response.Token as JObject);
            }
        }

        /// <summary>
        /// Filters the message for bad words and replaces with the string '****'.
        /// </summary>
        /// <returns>Returns the filtered message.</returns>
        /// <param name="language">Language of the message.</param>
        /// <param name="message">Message to be filtered.</param>
        /// <param name="ct">Cancellation token.</param>
        public async Task<FilteredMessage> FilterMessage(string language, string message, CancellationToken ct)
        {
            using (var request = ProfanityApi.FilterMessage(this.Session, language, message))
            {
                var response = await this.Session.JsonRequest(request, ct);
                var paramObj = response.Token as JObject;
                // Cancellation is checked after the reply, so a cancelled filter returns null even
                // though the server did the work.
                if (ct.IsCancellationRequested)
                {
                    return null;
                }
                // The original language and message are kept alongside the server result so the
                // caller can compare input and output.
                return new FilteredMessage(paramObj, language, message);
            }
        }
    }
}
