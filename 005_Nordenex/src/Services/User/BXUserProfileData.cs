using System.Collections.Generic;
using System.Web.UI;
using System.IO;

using Nordenex.DataTypes;
using Nordenex.Security;
using Nordenex.UI;
using Nordenex.Services.Js;
using Nordenex.DataLayer;

namespace Nordenex.Services.User
{
    /// <summary>
    /// Base class for custom user profile admin editors.
    /// 
    /// In your derived class you may override Save and Load method to provide logic for
    /// load and save user data with your controls.
    /// 
    /// When user profile is loaded the Load method will be called for each editor found 
    /// in registry and paseed current user as if is. Inside you may fetch some additional
    /// data from database to the user instance through SetValue method of the user profile
    /// object, or you may do nothing.
    /// 
    /// When user profile gets saving the method will be called for each editor found in
    /// registry and passed current user profile. Inside you may perform some code for
    /// changing profile data.
    /// 
    /// To register the editor in the registry you may use the BXUserProfileAdminEditorAdapter class.
    /// </summary>
    public abstract class BXUserProfileAdminEditor : BXControl
    {
        #region Methods

        /// <summary>
        /// Override this method to fetch any data to the profile object or to control.
        /// </summary>
        /// <param name="user">User object current.</param>
        public virtual void Load(BXUser user)
        {
        }

        /// <summary>
        /// Override this method to save data of the editor to database.
        /// </summary>
        /// <param name="user">User object current.</param>
        /// <param name="tran">Transaction object - you must use it rather than user.Save for correct behaviour.</param>
        public virtual void Save(BXUser user, BXSqlTransaction tran)
        {
        }

        /// <summary>
        /// Calls when installed new value for validation group. You may use not only
        /// asp.net 2.0 validation controls within an page but standard server controls.
        /// Call this method implicitly controls validation group on custom controls
        /// from inside.
        /// </summary>
        /// <param name="value">New validation group value.</param>
        public virtual void SetValidationGroup(string value)
        {
        }
        #endregion
    }

    /// <summary>
    /// This adapter class adopts inherited asp.net 2.0 control UserProfileProxyEditor
    /// to inherited BXUserProfileEditor control via registry to make new control more
    /// friendly in code style.
    /// </summary>
    public sealed class BXUserProfileAdminEditorAdapter : BXUserProfileAdminFacade
    {
        #region Fields

        private BXUserProfileAdminEditor control;

        #endregion

        #region Constructor

        public BXUserProfileAdminEditorAdapter(BXUserProfileAdminEditor control)
        {
            this.control = control;
        }

        #endregion

        #region Extending facade

        /// <summary>
        /// Gives edtior control.
        /// </summary>
        public override System.Web.UI.Control EditorControl
        {
            // The same instance is returned, so the host page adds the editor itself to its
            // control tree.
            get { return control; }
        }

        public override void Load(BXUser user)
        {
            control.Load(user);
        }

        public override void Save(BXUser user, BXSqlTransaction tran)
        {
            control.Save(user, tran);
        }

        public override void SetValidationGroup(string value)
        {
            control.SetValidationGroup(value);
        }

        #endregion
    }

    /// <summary>
    /// Defines base class for public user profile editing rendering.
    /// </summary>
    public abstract class BXUserProfileFieldPublicEditor
    {
        #region Methods

        /// <summary>
        /// Loads data from the profile object.
        /// </summary>
        /// <param name="profile">Facade interface for user profile.</param>
        /// <param name="settings">Heterogenous property bag with settings.</param>
        public abstract void Load(BXUserProfilePublicFacade profile, BXParamsBag<object> settings);

        /// <summary>
        /// Validates resulting data and issue some errors when needed using x-html syntax.
        /// </summary>
        /// <param name="formFieldName">The same string as in Render method is.</param>
        /// <param name="errors">Container for errors.</param>
        /// <returns>false when validation is failed.</returns>
        public abstract bool Validate(string formFieldName, ICollection<string> errors);

        /// <summary>
        /// Saves data to the profile after validation is success.
        /// </summary>
        /// <param name="formFieldName">The same string as in Render method is.</param>
        /// <param name="profile">Public user profile interface.</param>
        public abstract void Save(string formFieldName, BXUserProfilePublicFacade profile);

        /// <summary>
        /// Renders editor to the html.
        /// </summary>
        /// <param name="formFieldName">Parameter which must be used for creating form controls.</param>
        /// <param name="writer"></param>
        /// <param name="uniqueID">Unique identifier for rendering ids on the client side.</param>
        public abstract void Render(string formFieldName, string uniqueID, HtmlTextWriter writer);

        /// <summary>
        /// Renders editor to a string.
        /// </summary>
        /// <param name="formFieldName">Parameter which must be used for creating form controls.</param>
        /// <param name="uniqueID">Unique identifier for rendering ids on the client side.</param>
        /// <returns>Rendered html.</returns>
        public virtual string Render(string formFieldName, string uniqueID)
        {
            using (StringWriter stringWriter = new StringWriter())
            {
                // Disposing the HtmlTextWriter also closes the StringWriter underneath. The text
                // is read before the inner using block ends.
                using (HtmlTextWriter htmlWriter = new HtmlTextWriter(stringWriter))
                {
                    Render(formFieldName, uniqueID, htmlWriter);
                    return stringWriter.ToString();
                }
            }
        }

        #endregion
    }
}
