/*
 * Lets callers load, render, validate and save a user field editor without knowing the field's
 * value type. The generic subclass passes each call to a typed IBXFieldEditor: Load reads the
 * starting value from the user by field name, and Save writes the editor's result back into the
 * user's values.
 */
using System.IO;
using System.Collections.Generic;
using System.Web.UI;
using Nordenex.Security;
using Nordenex.UI;
using Nordenex.DataTypes;

namespace Nordenex.Services.User
{
	public abstract class BXUserFieldPublicEditor
	{
		/// <summary>
		/// Builds the string by having the writer overload render into an HtmlTextWriter over a
		/// StringWriter.
		/// </summary>
		public virtual string Render(string formFieldName, string uniqueID)
		{
			using (StringWriter sw = new StringWriter())
			{
				using (HtmlTextWriter hw = new HtmlTextWriter(sw))
				{
					Render(formFieldName, uniqueID, hw);
					return sw.ToString();
				}
			}
		}

		public abstract void Load(BXUser user, BXCustomPropertyCollection properties, BXParamsBag<object> settings);
		public abstract void Render(string formFieldName, string uniqueID, System.Web.UI.HtmlTextWriter writer);
		public abstract bool Validate(string formFieldName, ICollection<string> errors);
		public abstract void Save(string formFieldName, BXUser user, BXCustomPropertyCollection properties);
	}

	public sealed class BXUserFieldEditor<T> : BXUserFieldPublicEditor
	{
		string fieldName;
		IBXFieldEditor<T> editor;

		public BXUserFieldEditor(string fieldName, IBXFieldEditor<T> editor)
		{
			this.fieldName = fieldName;
			this.editor = editor;
		}

		public override void Load(BXUser user, BXCustomPropertyCollection properties, BXParamsBag<object> settings)
		{
			// With no user, the editor starts from default(T), such as null for a reference type
			// or 0 for int.
			editor.Load(user == null ? default(T) : user.GetValue<T>(fieldName), settings);
		}

		/// <summary>
		/// Uses the editor's own string render instead of the base class's StringWriter capture.
		/// </summary>
		public override string Render(string formFieldName, string uniqueID)
		{
			return editor.Render(formFieldName, uniqueID);
		}

		public override void Render(string formFieldName, string uniqueID, System.Web.UI.HtmlTextWriter writer)
		{
			editor.Render(formFieldName, uniqueID, writer);
		}

		public override void Save(string formFieldName, BXUser user, BXCustomPropertyCollection properties)
		{
			// The value is stored under the field name given at construction, while formFieldName
			// is only passed on to the editor.
			user.Values[fieldName] = editor.Save(formFieldName);
		}

		public override bool Validate(string formFieldName, ICollection<string> errors)
		{
			return editor.Validate(formFieldName, errors);
		}
	}
}
