/*
 * Builds chat-service requests that add, remove and list words on a per-language word list, and
 * that filter a message against those lists. The three list-editing methods use the "chat_admin"
 * label. Filtering uses the plain "chat" label.
 */
using System.Net.Http;

namespace Ixtarex.OnlinePlatform
{
    public static class ProfanityApi
    {
        public static FedRequestMessage AddWord(Session session, string word, string language, bool isBadWord)
        {
            // add word to the language bad/good word list
            word = System.Uri.EscapeDataString(word);
            language = System.Uri.EscapeDataString(language);
            // The flag is sent as bool.ToString(), so the server receives "True" or "False".
            return new FedRequestMessage(OnlineService.GroupChat, $"chat/words/{language}/{word}", session, "chat_admin")
            {
                Method = HttpMethod.Post,
                Parameters = 
                {
                    { "bad", isBadWord.ToString() }
                }
            };
        }
        public static FedRequestMessage RemoveWord(Session session, string word, string language)
        {
            // remove word from the language white or black list
            word = MoreUri.EscapeLongDataString(word);
            language = MoreUri.EscapeLongDataString(language);
            return new FedRequestMessage(OnlineService.GroupChat, $"chat/words/{language}/{word}/delete", session, "chat_admin")
            {
                Method = HttpMethod.Post
            };
        }
        public static FedRequestMessage ShowWords(Session session)
        {
            // show bad and good words
            var query = "chat/words";
            return new FedRequestMessage(OnlineService.GroupChat, query, session, "chat_admin")
            {
                Method = HttpMethod.Get
            };
        }
        public static FedRequestMessage FilterMessage(Session session, string language, string message)
        {
            // filter a message in a target language or not (all black lists combined)
            var languageQueryParam = string.IsNullOrEmpty(language) ? "" : string.Format("/{0}", language);
            var query = string.Format("chat/words{0}/filter", languageQueryParam);

            return new FedRequestMessage(OnlineService.GroupChat, query, session, "chat")
            {
                Parameters = { { "message", message } },
                Method = HttpMethod.Post
            };
        }
    }
}
