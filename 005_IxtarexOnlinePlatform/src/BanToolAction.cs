/*
 * Lists the ban-tool actions as fixed instances, each with a numeric Id, a display Name and a wire
 * Code, and maps an Id back to its instance through Actions. CreateCampaign sends the Id, and
 * ToString gives the Code.
 */
using System.Collections.Generic;
using System.Linq;
 
namespace Ixtarex.OnlinePlatform
{
    public class BanToolAction
    {
        #region Actions
        public static BanToolAction Ban = new BanToolAction(1, "Ban action", "ban");
        public static BanToolAction Unban = new BanToolAction(2, "Unban action", "unban");
        public static BanToolAction ExceptFromBanning = new BanToolAction(3, "Except from banning action", "except_from_banning");
        public static BanToolAction CustomAction = new BanToolAction(4, "Custom action", "custom_actions");
        public static BanToolAction UnexceptFromBanning = new BanToolAction(5, "Un-except from banning action",
            "un_except_from_banning");
        #endregion
 
        /// <summary>
        /// This list must stay after the five fields, because static initializers run in textual
        /// order and above them it would hold nulls.
        /// </summary>
        public static List<BanToolAction> Actions = new List<BanToolAction>{ Ban, Unban, ExceptFromBanning, CustomAction, UnexceptFromBanning };
 
        private BanToolAction() { }
        private BanToolAction(int id, string name, string code)
        {
            Id = id;
            Name = name;
            Code = code;
        }
 
        public int Id { get; private set; }
        public string Name { get; private set; }
        public string Code { get; private set; }
 
        public static implicit operator int(BanToolAction banToolActions)
        {
            return banToolActions.Id;
        }
 
        public static implicit operator BanToolAction(int banToolAccountOperationCodeId)
        {
            // An Id with no entry, such as 6, makes First throw InvalidOperationException.
            return Actions.First(x => x.Id == banToolAccountOperationCodeId);
        }
 
        public override string ToString()
        {
            return this.Code;
        }
    }
}
