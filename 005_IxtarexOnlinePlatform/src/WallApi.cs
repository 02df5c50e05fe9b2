using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace Ixtarex.OnlinePlatform
{
    public static class WallApi
    {
        public static FedRequestMessage PostOnWall(Session session,
            WallObjectType wallObjectType,
            string id, // thing to post to, with a wall
            string message, //content msg to preserve in the wall
            string language, // arbitrary language code
            WallActivityType activityType,
            bool alertKairos = true)
        {
            // The wall type goes into the path through ToString and the id is escaped, e.g.
            // "/groups/abc/wall".
            string url = string.Format("/{0}/{1}/wall", wallObjectType, MoreUri.EscapeLongDataString(id));

            var request = new FedRequestMessage(OnlineService.Social, url, session, LogicalHandle.social)
            {
                Method = HttpMethod.Post,
                Parameters =
                {
                    { "text", message },
                    { "language", language },
                }
            };

            // The explicit cast throws on a null activityType, because the conversion reads its
            // Type.
            request.Parameters.TryAdd("activity_type", (string)activityType);
            request.Parameters.TryAdd("alert_kairos", alertKairos);

            return request;
        }

        public static FedRequestMessage ViewWall(Session session,
            WallObjectType wallObjectType,
            string id, // object of the wall
            WallSortType sortType = null,
            string language = null, // Filter by wall posts from a specific language
            int limit = 50) // Posts returned in the wall posts (Default: 50)
        {

            string api = string.Format("/{0}/{1}/wall", wallObjectType, MoreUri.EscapeLongDataString(id));
            var msg = new FedRequestMessage(OnlineService.Social, api, session, LogicalHandle.social);

            // A null sort type falls back to Chronological before the cast, which avoids the null
            // dereference.
            msg.Parameters.TryAdd("sort_type", (string)(sortType ?? WallSortType.Chronological));
            msg.Parameters.TryAdd("language", language);
            // The limit is always sent, 50 unless the caller gives another value.
            msg.Parameters.TryAdd("limit", limit);

            return msg;
        }
    }
}
