using System.Web.UI;
using System.Collections.Generic;
using System.Data;
using Nordenex.UI;
using Nordenex.DataTypes;
using Nordenex.Services;
using Nordenex.Services.Text;
using System.Xml.Serialization;
using System.Web;


namespace Nordenex
{
	/// <summary>
	/// Abstract base class for all types which could be used as custom field types, validator types, or filter types. 
	/// No restrictions which control are inherited from BXCustomType. But in order to be usable in context of custom fields, 
	/// they must implement some special interfaces.
	/// 
	/// If custom type has editor and / or view, they should be inherited from corresponding 
	/// BXCustomTypePublicEdit / BXCustomTypePublicView classes and returned by methods 
	/// CreatePublicEditor / CreatePublicView.
	/// </summary>
	public abstract class BXCustomType : BXControl
	{
		// Public -------------------------------------------------------
		/// <summary>
		/// Localized title of the custom type.
		/// </summary>
		public abstract string Title { get; }

		/// <summary>
		///	Localized description of the custom type.
		/// </summary>
		public abstract string Description { get; }

		/// <summary>
		/// Database data type of the custom type. This property is used only for custom fields of that type and has no meaning for lower level code.
		/// </summary>
		public abstract SqlDbType DbType { get; }

		/// <summary>
		/// Name of the custom type. Name should be unique for the whole application.
		/// </summary>
		public abstract string TypeName { get; }

		/// <summary>
		/// Control range required by custom fields of the type.
		/// </summary>
		public abstract Control Settings { get; }

		/// <summary>
		/// Control to edit the field of the custom type.
		/// </summary>
		public abstract Control Edit { get; }

		/// <summary>
		/// Control used to get filtering parameters, when filtering by the custom type.
		/// </summary>
		public abstract Control GetFilter(BXCustomField field);

		/// <summary>
		/// Advanced settings control.
		/// </summary>
		public abstract Control AdvancedSettings { get; }

		/// <summary>
		/// Determines whether value of the custom type could be cloned
		/// </summary>
		public virtual bool IsClonable { get { return true; } }

		/// <summary>
		/// Determines whether custom type is a kind of file (can be stored in a special storage as a file)
		/// </summary>
		public virtual bool IsFile { get { return false; } }

		/// <summary>
		/// Factory method creating public editor for the type. Protected version doesn't implement file editor, but it could be easily added to any solution.
		/// </summary>
		/// <returns>BXCustomTypePublicEdit instance.</returns>
		public virtual BXCustomTypePublicEdit CreatePublicEditor()
		{
			// A new editor is returned on every call, so the caller owns its state. It accepts any
			// input, stores nothing and renders an encoded "no editor" message.
			return new DummyEditor();
		}

		/// <summary>
		/// This shared instance is never returned; CreatePublicView builds a new view on each call.
		/// </summary>
		static readonly BXCustomTypePublicView dummyView = new DummyView();

		/// <summary>
		/// Factory method creating public view for the type. Protected version doesn't implement file view, but it could be easily added to any solution.
		/// </summary>
		/// <returns>BXCustomTypePublicView instance.</returns>
		public virtual BXCustomTypePublicView CreatePublicView()
		{
			// A new view is created per call because the view reads per-instance property values.
			return new DummyView();
		}
		// --------------------------------------------------------------

		// Class --------------------------------------------------------
		class DummyEditor : BXCustomTypePublicEdit
		{
			public override void Init(BXCustomField field)
			{
			}

			public override void Load(BXCustomProperty property)
			{
			}

			public override string Render(string formFieldName, string uniqueID)
			{
				// The localized message is HTML-encoded because Render returns markup that is
				// written to the page as is.
				return BXTextEncoder.HtmlTextEncoder.Encode(BXLoc.GetModuleMessage("main", "CustomType.NoEditorDefined"));
			}

			/// <summary>
			/// Validation always passes, so a type without an editor never blocks saving the form.
			/// </summary>
			protected override bool Validate(string formFieldName, ICollection<string> errors)
			{
				return true;
			}

			/// <summary>
			/// Nothing is written to storage, so the field keeps whatever values it already had.
			/// </summary>
			protected override void Save(string formFieldName, BXCustomPropertyCollection storage)
			{
			}
		}

		// Class --------------------------------------------------------
		class DummyView : BXCustomTypePublicView
		{
			public override string GetHtml(string uniqueId, string separatorHtml)
			{
				// Each value is HTML-encoded before joining, since separatorHtml is inserted as
				// raw markup. Null values stay null, and string.Join renders them as empty text.
				string[] prepared = property.Values.ConvertAll<string>(
					delegate(object input) {
						if (input == null) return null;
						return HttpUtility.HtmlEncode(input.ToString() ?? string.Empty);
					}
				).ToArray();
				return string.Join(separatorHtml, prepared);
			}

			public override void Render(string uniqueId, string separatorHtml, HtmlTextWriter writer)
			{
				// The separator goes only between values: three values produce "a<sep>b<sep>c",
				// and an empty list writes nothing.
				bool isFirst = true;
				foreach (object value in property.Values)
				{
					if (isFirst) isFirst = false;
					else writer.Write(separatorHtml);
					// Null values and null ToString results are written as empty text, so a
					// separator still appears for them.
					writer.WriteEncodedText(value == null ? string.Empty : value.ToString() ?? string.Empty);
				}
			}

			public override bool IsEmpty
			{
				get
				{
					// The view always reports itself as non-empty, even with no values.
					return false;
				}
			}
		}
		// -----------------------------------------------------------------
	}
}
