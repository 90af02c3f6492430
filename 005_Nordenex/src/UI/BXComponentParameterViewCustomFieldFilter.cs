/*
 * Edits a component parameter that stores a filter over custom fields, kept as a BXParamsBag of
 * field name to value and saved to the component as that bag's string form. The fields come from
 * the parameter's BXParamCustomFieldFilter definition, and each field whose custom type resolves
 * gets a public editor wrapped in EditorWrapper. RenderControl loads each editor from Values and
 * writes it with a hidden "enable" flag and a caption link that shows or hides it. On postback,
 * LoadPostData lets enabled editors save into a property collection and removes disabled fields
 * from Values. Editors must exist before rendering and loading, and InternalValueEditors builds
 * them on first use.
 */
namespace Nordenex.UI
{
	#region Using Derectives

	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.Web;
	using System.Web.UI;
	using Nordenex.Components;
	using Nordenex.DataTypes;
	using Nordenex.Components.Editor;

	#endregion

	public class BXComponentParameterViewCustomFieldFilter : BXComponentParameterView, IPostBackDataHandler, IParamClientSideActionParticipantControl
	{
		private BXParamsBag<object> _values;
		private BXCustomField[] _customFields;
		private List<EditorWrapper> _valueEditors;

		public BXComponentParameterViewCustomFieldFilter(BXComponent component, string parameterKey)
			: base(component, parameterKey)
		{
		}

		public override BXParamType ComponentParameterType
		{
			get
			{
				return BXParamType.CustomFieldFilter;
			}
		}

		/// <summary>
		/// Lazily created, so readers never get null. After a postback it holds only fields whose
		/// enable flag came back as "1"; a multiple field holds the property's Values collection,
		/// and any other field holds its single Value.
		/// </summary>
		public BXParamsBag<object> Values
		{
			get
			{
				return _values ?? (_values = new BXParamsBag<object>());
			}
			private set
			{
				_values = value;
			}
		}

		/// <summary>
		/// Resolved once and cached. If the parameter key is missing from the definition, or its
		/// definition is not a BXParamCustomFieldFilter, the result is an empty array, so there are
		/// no editors and nothing to render.
		/// </summary>
		protected BXCustomField[] CustomFields
		{
			get
			{
				if (_customFields != null)
				{
					return _customFields;
				}
				Nordenex.Components.BXParam param;
				Nordenex.Components.BXParamCustomFieldFilter paramCustomFieldFilter;
				if (!this.Component.ParamsDefinition.TryGetValue(this.ParameterKey, out param) || (paramCustomFieldFilter = param as Nordenex.Components.BXParamCustomFieldFilter) == null)
				{
					return _customFields = new BXCustomField[0];
				}
				return _customFields = paramCustomFieldFilter.CustomFields;
			}
		}

		/// <summary>
		/// Built once, in field order. A field whose custom type is not found gets no editor, so
		/// there can be fewer editors than fields, and such a field is neither rendered nor changed
		/// on postback.
		/// </summary>
		protected List<EditorWrapper> InternalValueEditors
		{
			get
			{
				if (_valueEditors != null)
				{
					return _valueEditors;
				}

				_valueEditors = new List<EditorWrapper>();
				if (CustomFields.Length > 0)
				{
					for (int i = 0; i < CustomFields.Length; i++)
					{
						var field = CustomFields[i];
						var customType = BXCustomTypeManager.GetCustomType(field.CustomTypeId);
						if (customType != null)
						{
							var editor = customType.CreatePublicEditor();
							editor.Init(field);
							_valueEditors.Add(new EditorWrapper(this, editor, field, customType));
						}
					}
				}				
				return _valueEditors;
			}
		}

		/// <summary>
		/// The name of the per-field hidden flag input, used both when writing it and when reading
		/// it back. For UniqueID "p1" and field "UF_A" it is "p1$Enable$UF_A".
		/// </summary>
		private string GetEnableFiltrationByFieldInputUniqueID(BXCustomField f)
		{
			if (f == null)
			{
				throw new ArgumentNullException("f");
			}
			return UniqueID + "$" + "Enable" + "$" + f.Name;
		}

		protected override void SettingsFromComponent()
		{
			string paramKey = ParameterKey;
			// A missing parameter is read as an empty string.
			Values = BXParamsBag<object>.FromString(Component.Parameters.GetString(paramKey, string.Empty));
		}

		protected override void SettingsToComponent()
		{
			if (SuppressSettingsToComponent)
			{
				return;
			}

			string paramKey = ParameterKey;
			// Overwrites the whole parameter with the current bag, so removed fields disappear
			// from the stored value.
			Component.Parameters[paramKey] = Values.ToString();
		}

		public override void RenderControl(HtmlTextWriter writer)
		{
			writer.WriteBeginTag("div");
			writer.WriteAttribute("id", HttpUtility.HtmlAttributeEncode(ClientID));
			writer.WriteAttribute("class", "bx-parameter-custom-field-filter-container");
			writer.Write('>');

			#region HIDDEN
			//Hidden
			writer.WriteBeginTag("input");
			// Gives the form an entry keyed by this control's UniqueID, the key ASP.NET matches to
			// an IPostBackDataHandler control so that LoadPostData runs.
			writer.WriteAttribute("name", HttpUtility.HtmlAttributeEncode(UniqueID));
			writer.WriteAttribute("type", "hidden");
			writer.Write(" />");
			#endregion

			foreach (var valueEditor in InternalValueEditors)
			{
				var field = valueEditor.Field;
				var fieldType = valueEditor.FieldType;

				object value;
				// A field counts as filtered when its name is present in Values. This sets both
				// the initial flag and whether the editor is shown.
				bool hasValue = Values.TryGetValue(field.Name, out value);
				if (hasValue)
				{
					var pr = new BXCustomProperty(field.Name, field.Id, fieldType.DbType, field.Multiple, value, fieldType.IsFile);
					// The stored value must be loaded into the editor before Render so that the
					// editor shows it. A field with no stored value keeps whatever state the
					// editor already had.
					valueEditor.Load(pr);
				}

				// Client ids tie the caption link to its flag input and its container. They are
				// built with ClientIDSeparator, while the flag's name uses "$".
				string enableInputID = ClientID + ClientIDSeparator + "Enable" + ClientIDSeparator + field.Name;
				string containerID = ClientID + ClientIDSeparator + "Container" + ClientIDSeparator + field.Name;

				writer.WriteBeginTag("div");
				writer.Write('>');

				writer.WriteBeginTag("a");
				writer.WriteAttribute("href", "javascript:void();");
				// Flips the flag between "0" and "1" and hides or shows the editor to match. Only
				// the flag's value decides what LoadPostData keeps.
				writer.WriteAttribute("onclick",
					string.Format(
						"var enabledEl = document.getElementById('{0}'); var containetEl = document.getElementById('{1}'); if(enabledEl.value != '0'){{ enabledEl.value = '0'; containetEl.style.display = 'none'; }}else{{ enabledEl.value = '1'; containetEl.style.display = ''; }} return false;",
						enableInputID,
						containerID));
				writer.Write('>');
				writer.Write(HttpUtility.HtmlEncode(valueEditor.FieldCaption));
				writer.WriteEndTag("a");

				writer.WriteBeginTag("input");
				writer.WriteAttribute("id", enableInputID);
				writer.WriteAttribute("name", GetEnableFiltrationByFieldInputUniqueID(field));
				writer.WriteAttribute("type", "hidden");
				writer.WriteAttribute("value", hasValue ? "1" : "0");
				writer.Write(" />");

				writer.WriteEndTag("div");

				writer.WriteBeginTag("div");
				writer.WriteAttribute("id", containerID);
				// Editors of unfiltered fields are still rendered, only hidden, so enabling one on
				// the client needs no round trip.
				if (!hasValue)
				{
					writer.WriteAttribute("style", "display:none;");
				}
				writer.Write('>');

				valueEditor.Render(writer);

				writer.WriteEndTag("div");
			}

			writer.WriteEndTag("div");
		}

		#region IPostBackDataHandler

		/// <summary>
		/// Rebuilds Values from the posted form. Each editor either saves under its own UniqueID or
		/// is marked null. Entries the editors write to storage are then copied into Values, and
		/// null entries remove their key.
		/// </summary>
		bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection)
		{
			ArePostDataReceived = true;

			BXCustomPropertyCollection storage = new BXCustomPropertyCollection();
			foreach (var valueEditor in InternalValueEditors)
			{
				// The comparison is exact and ordinal, so a missing flag or any value other than
				// "1" counts as disabled.
				if (string.Equals(postCollection[GetEnableFiltrationByFieldInputUniqueID(valueEditor.Field)], "1", StringComparison.Ordinal))
				{
					valueEditor.Save(storage);
				}
				else
				{
					storage[valueEditor.Field.Name] = null;
				}
			}

			foreach (var item in storage)
			{
				var prop = item.Value;
				if (prop == null)
				{
					Values.Remove(item.Key);
				}
				else
				{
					Values[item.Key] = prop.IsMultiple ? prop.Values : prop.Value;
				}
			}

			AreSettingsLoadedFromPostData = true;
			// Always reports that settings were loaded, even when nothing differs from before.
			return AreSettingsLoadedFromPostData;
		}

		void IPostBackDataHandler.RaisePostDataChangedEvent() { }

		#endregion

		string IParamClientSideActionParticipantControl.GetClientID()
		{
			return ClientID;
		}

		#region Class EditorWrapper

		/// <summary>
		/// Pairs one field with its editor and gives the editor stable name and id prefixes under
		/// the parent control.
		/// </summary>
		protected class EditorWrapper
		{
			private BXComponentParameterViewCustomFieldFilter _parent;

			private BXCustomTypePublicEdit _editor;

			private BXCustomField _field;
			private BXCustomType _fieldType;
			private string _uniqueID;
			private string _clientID;

			public EditorWrapper(BXComponentParameterViewCustomFieldFilter parent, BXCustomTypePublicEdit editor, BXCustomField field, BXCustomType fieldType)
			{
				if (parent == null)
				{
					throw new ArgumentNullException("parent");
				}
				_parent = parent;

				if (editor == null)
				{
					throw new ArgumentNullException("editor");
				}
				_editor = editor;

				if (field == null)
				{
					throw new ArgumentNullException("field");
				}
				_field = field;

				// The type may be null here; FieldType then looks it up from the field's
				// CustomTypeId when first read.
				_fieldType = fieldType;
			}

			public BXCustomTypePublicEdit Editor
			{
				get
				{
					return _editor;
				}
			}

			public BXCustomField Field
			{
				get
				{
					return _field;
				}
			}

			public string FieldCaption
			{
				get
				{
					return _field.TextEncoder.Decode(_field.EditFormLabel);
				}
			}

			public BXCustomType FieldType
			{
				get
				{
					return _fieldType ?? (_fieldType = BXCustomTypeManager.GetCustomType(_field.CustomTypeId));
				}
			}

			public string UniqueID
			{
				get
				{
					// Render and Save both pass this same prefix to the editor, so the editor
					// reads back the inputs it wrote. For parent "p1" and field "UF_A" it is
					// "p1$UF_A".
					return _uniqueID ?? (_uniqueID = _parent.UniqueID + "$" + _field.Name);
				}
			}

			public string ClientID
			{
				get
				{
					return _clientID ?? (_clientID = _parent.ClientID + "_" + _field.Name);
				}
			}

			public void Load(BXCustomProperty prop)
			{
				_editor.Load(prop);
			}

			public void Render(HtmlTextWriter writer)
			{
				_editor.Render(UniqueID, ClientID, writer);
			}

			public void Save(BXCustomPropertyCollection storage)
			{
				_editor.DoSave(UniqueID, storage, null);
			}
		}

		#endregion		
	}
}
