/*
 * A base type for admin profile editors with only virtual members. By default it returns an empty
 * new Control, loads and saves nothing, and ignores the validation group.
 */
using System.Web.UI;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Configuration;
using Nordenex.Security;
using Nordenex.UI;

namespace Nordenex.Services.User
{
    public abstract class BXUserProfileAdminFacade
    {
        public virtual Control EditorControl
        {
            get
            {
                return new Control();
            }
        }

        public virtual void Load(BXUser user) { }

        public virtual void Save(BXUser user, BXSqlTransaction tran) { }

        public virtual void SetValidationGroup(string value) { }
    }
}
