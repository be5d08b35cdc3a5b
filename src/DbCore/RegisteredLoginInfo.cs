using Cydemex.TalroZa.Tools.Settings;
using Cydemex.TalroZa.Tools.Misc;
using Cydemex.TalroZa.Server.Transactions;

namespace Cydemex.TalroZa.Server.DbCore
{
    /// <summary>
    /// Information about a registered user account within the system (which user is logged in)
    /// </summary>
    public class RegisteredLoginInfo
    {
        /// <summary>
        /// Indicates that the user has no valid LoginID.
        /// </summary>
        public const int NotRegistered = -1;

        /// <summary>
        /// Starts as NotRegistered, -1, until a login is assigned.
        /// </summary>
        public int LopNrAnv = NotRegistered;
        public EnumInloggningsTyp InloggningsTyp = default(EnumInloggningsTyp);
        public EnumAktivtSystem AktivtSystem = default(EnumAktivtSystem);
   }
}
