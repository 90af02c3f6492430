/*
 * Renders one user's field for public display. BXUserFieldPublicView keeps the user passed to
 * Init. BXUserFieldView<T> binds a field name to an IBXFieldView<T>: on Init it reads that field
 * from the user as T and passes it, with the settings, to the view. Rendering and IsEmpty are then
 * handed to that view, so Init has to run before Render.
 */
using System.Web.UI;
using Nordenex.DataTypes;
using Nordenex.Security;
using Nordenex.UI;


namespace Nordenex.Services.User
{
    public abstract class BXUserFieldPublicView
    {
        protected BXUser user;

        public virtual void Init(BXUser user, BXParamsBag<object> settings)
        {
            this.user = user;
        }

        public abstract string Render(string uniqueID);
        /// <summary>
        /// The default writes the string from the abstract Render. BXUserFieldView overrides it so
        /// the view writes to the writer directly.
        /// </summary>
        public virtual void Render(string uniqueID, HtmlTextWriter writer)
        {
            writer.Write(Render(uniqueID));
        }
        public abstract bool IsEmpty { get; }
    }

    public sealed class BXUserFieldView<T> : BXUserFieldPublicView
    {
        private string fieldName;
        private IBXFieldView<T> view;
        public BXUserFieldView(string fieldName, IBXFieldView<T> view)
        {
            this.fieldName = fieldName;
            this.view = view;
        }

        public override void Init(BXUser user, BXParamsBag<object> settings)
        {
            base.Init(user, settings);
            view.Init(user.GetValue<T>(fieldName), settings);
        }

        public override string Render(string uniqueID)
        {
            return view.Render(uniqueID);
        }

        public override void Render(string uniqueID, HtmlTextWriter writer)
        {
            view.Render(uniqueID, writer);
        }

        public override bool IsEmpty
        {
            get
            {
                return view.IsEmpty;
            }
        }
    }
}
