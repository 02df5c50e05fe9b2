 
/*
 * Gives named, string-backed codes for ban-tool account operations, convertible to and from their
 * code strings. Converting from a string builds a new instance each time, and Equals is not
 * overridden. Compare codes by their strings, because "ban" converted to this type is a different
 * reference from Ban.
 */
namespace Ixtarex.OnlinePlatform
{
    public class BanToolAccountOperationCode
    {
        #region Actions
        public static BanToolAccountOperationCode Ban = new BanToolAccountOperationCode("ban");
        public static BanToolAccountOperationCode Unban = new BanToolAccountOperationCode("unban");
        public static BanToolAccountOperationCode SeshatBan = new BanToolAccountOperationCode("seshat_ban");
        public static BanToolAccountOperationCode SeshatUnban = new BanToolAccountOperationCode("seshat_unban");
        public static BanToolAccountOperationCode ChangeStatus = new BanToolAccountOperationCode("change_status");
        public static BanToolAccountOperationCode RemoveFromTles = new BanToolAccountOperationCode("remove_from_tles");
        public static BanToolAccountOperationCode ExceptFromBanning = new BanToolAccountOperationCode("except_from_banning");
        public static BanToolAccountOperationCode ResetProgress = new BanToolAccountOperationCode("reset_progress");
        public static BanToolAccountOperationCode ChangeOffenseCount = new BanToolAccountOperationCode("change_offence_count");
        #endregion
 
        private BanToolAccountOperationCode() { }
        private BanToolAccountOperationCode(string acccountOperationCode)
        {
            AccountOperationCode = acccountOperationCode;
        }
 
        public string AccountOperationCode { get; private set; }
 
        /// <summary>
        /// A null instance throws NullReferenceException here, since the property is read without a
        /// check.
        /// </summary>
        public static implicit operator string(BanToolAccountOperationCode banToolAccountOperationCode)
        {
            return banToolAccountOperationCode.AccountOperationCode;
        }
 
        /// <summary>
        /// Any string is accepted, so codes outside the named set still convert.
        /// </summary>
        public static implicit operator BanToolAccountOperationCode(string banToolAccountOperationCode)
        {
            return new BanToolAccountOperationCode(banToolAccountOperationCode);
        }
 
        public override string ToString()
        {
            return this.AccountOperationCode;
        }
    }
}
