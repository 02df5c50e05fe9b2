/*
 * Wraps a wall alert name in a type with implicit string conversions in both directions. WallPost
 * is the one named value.
 */
namespace Ixtarex.OnlinePlatform
{
    public class WallAlertType
    {
        public string AlertType { get; private set; }

        private WallAlertType()
        {
        }
        private WallAlertType(string alertType)
        {
            AlertType = alertType;
        }

        /// <summary>
        /// Converting a null instance throws NullReferenceException, because AlertType is read
        /// without a null check.
        /// </summary>
        public static implicit operator string(WallAlertType wallAlertType)
        {
            return wallAlertType.AlertType;
        }

        public static implicit operator WallAlertType(string alertType)
        {
            return new WallAlertType(alertType);
        }

        public override string ToString()
        {
            return AlertType;
        }

        public static WallAlertType WallPost = "wall_post";
    }
}
