using Nordenex.DataLayer;
using Nordenex.Security;

namespace Nordenex.Services.User
{
    /// <summary>
    /// A profile extension's view of a user for public profile editing. The host sets User, calls
    /// Init so the extension loads its own data, and Save to store that data with the user's.
    /// Init and Save do nothing by default, for subclasses to override.
    /// </summary>
    public abstract class BXUserProfilePublicFacade
    {
        private BXUser user;

        /// <summary>
        /// The user whose profile is edited.
        /// </summary>
        public BXUser User
        {
            get
            {
                return user;
            }
            set
            {
                user = value;
            }
        }

        public virtual void Init() { }

        public virtual void Save(BXSqlTransaction transaction) { }
    }
}
