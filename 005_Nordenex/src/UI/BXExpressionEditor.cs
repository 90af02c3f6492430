/*
 * Edits a prefix and an expression in two text inputs, rendered inside a span with optional "<%$ "
 * and " %>" markers and a colon between them. Text moves between one expression string and the two
 * inputs through BXDynamicExpressionHelper. LoadData reads posted values keyed by each input's
 * UniqueID. Every property that touches the inputs creates them on demand, so properties work
 * before rendering.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing.Design;

using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

using Nordenex.DataTypes;

namespace Nordenex.UI
{
	internal class BXExpressionEditor : Control, INamingContainer, IAttributeAccessor
	{
		HtmlInputText _prefix;
		HtmlInputText _expression;
		private string _delimiterCssClass = String.Empty;
		private bool _displayExpressionTags = true;
		private bool _displayDelimiter = true;
		private string _cssClass = String.Empty;

		#region Base Stuff

		protected override void CreateChildControls()
		{
			// Clearing first keeps a rebuild from adding a second pair of inputs.
			if (Controls.Count > 0)
			{
				Controls.Clear();
			}

			_prefix = new HtmlInputText();
			// Under INamingContainer, the inputs' UniqueIDs combine these fixed IDs with this
			// control's ID, and LoadData looks up posted values by them.
			_prefix.ID = "Pref";
			Controls.Add(_prefix);

			_expression = new HtmlInputText();
			_expression.ID = "Exp";
			Controls.Add(_expression);

		}

		#endregion

		#region Public properties

		public string PrefixText
		{
			get
			{
				EnsureChildControls();
				return _prefix.Value;
			}
			set
			{
				EnsureChildControls();
				_prefix.Value = value;
			}
		}

		public string DefaultPrefixCssClass
		{
			get
			{
				return "bx-expressionEditor-prefix";
			}
		}

		public string PrefixCssClass
		{
			get
			{
				EnsureChildControls();
				// Empty until a class is set or Render applies the default.
				string s = _prefix.Attributes["class"];
				return s ?? String.Empty;
			}
			set
			{
				EnsureChildControls();
				_prefix.Attributes["class"] = value;
			}
		}

		public string ExpressionText
		{
			get
			{
				EnsureChildControls();
				return _expression.Value;
			}
			set
			{
				EnsureChildControls();
				_expression.Value = value;
			}
		}

		public string ExpressionCssClass
		{
			get
			{
				EnsureChildControls();
				string s = _expression.Attributes["class"];
				return s ?? String.Empty;
			}
			set
			{
				EnsureChildControls();
				_expression.Attributes["class"] = value;
			}
		}

		public string DefaultExpressionCssClass
		{
			get
			{
				return "bx-expressionEditor-expression";
			}
		}

		public string DelimiterCssClass
		{
			get
			{
				return _delimiterCssClass;
			}
			set
			{
				_delimiterCssClass = value;
			}
		}

		public string DefaultDelimiterCssClass
		{
			get
			{
				return "bx-expressionEditor-delimiter";
			}
		}

		public bool DisplayExpressionTags
		{
			get
			{
				return _displayExpressionTags;
			}
			set
			{
				_displayExpressionTags = value;
			}
		}

		public bool DisplayDelimiter
		{
			get
			{
				return _displayDelimiter;
			}
			set
			{
				_displayDelimiter = value;
			}
		}

		public string CssClass
		{
			get
			{
				return _cssClass;
			}
			set
			{
				_cssClass = value;
			}
		}

		/// <summary>
		/// Created lazily. The backing StateBag starts tracking view state if this control already
		/// does, so attributes set after tracking began are saved.
		/// </summary>
		public System.Web.UI.AttributeCollection Attributes
		{
			get
			{
				if (_attributes == null)
				{
					if (_attributeStorage == null)
					{
						_attributeStorage = new StateBag(true);
						if (base.IsTrackingViewState)
						{
							((IStateManager)_attributeStorage).TrackViewState();
						}
					}

					_attributes = new System.Web.UI.AttributeCollection(_attributeStorage);
				}
				return _attributes;
			}
		}

		private StateBag _attributeStorage;
		private System.Web.UI.AttributeCollection _attributes;

		string IAttributeAccessor.GetAttribute(string key)
		{
			// Returns null when no attribute was ever set, without creating the storage.
			if (_attributeStorage == null)
			{
				return null;
			}
			return (string)_attributeStorage[key];
		}

		void IAttributeAccessor.SetAttribute(string key, string value)
		{
			Attributes[key] = value;
		}

		#endregion

		#region Methods

		protected override void Render(HtmlTextWriter writer)
		{
			if (writer == null)
			{
				throw new ArgumentNullException("writer");
			}

			EnsureChildControls();

			// The opening span tag is written by hand so the client ID, CSS class and custom
			// attributes land on it before the closing '>'.
			writer.WriteBeginTag("span");
			//Render ID
			writer.WriteAttribute("id", HttpUtility.HtmlAttributeEncode(this.ClientID));
			//Render CssClass
			if (!String.IsNullOrEmpty(_cssClass))
			{
				writer.WriteAttribute("class", _cssClass);
			}
			//Render Attributes
			this.Attributes.Render(writer);
			writer.Write('>');

			//Render Expression Tags
			if (_displayExpressionTags)
			{
				writer.RenderBeginTag(HtmlTextWriterTag.Span);
				// Encoded so the marker shows as text ("&lt;%$ ") rather than being read as
				// markup.
				writer.Write(HttpUtility.HtmlEncode("<%$ "));
				writer.RenderEndTag();
			}

			//Render Prefix
			if (String.IsNullOrEmpty(_prefix.Attributes["class"]))
			{
				// The default class is written into the input's own attributes, so afterwards
				// PrefixCssClass returns it too.
				_prefix.Attributes["class"] = this.DefaultPrefixCssClass;
			}
			_prefix.RenderControl(writer);

			//Render Delimiter
			if (_displayDelimiter)
			{
				writer.WriteBeginTag("label");
				// An empty DelimiterCssClass falls back to the default class.
				writer.WriteAttribute("class", !String.IsNullOrEmpty(_delimiterCssClass) ? _delimiterCssClass : this.DefaultDelimiterCssClass);
				writer.Write('>');
				writer.Write(":");
				writer.WriteEndTag("label");
			}

			//Render Expression
			if (String.IsNullOrEmpty(_expression.Attributes["class"]))
			{
				_expression.Attributes["class"] = this.DefaultExpressionCssClass;
			}
			_expression.RenderControl(writer);

			//Render Expression Tags
			if (_displayExpressionTags)
			{
				writer.RenderBeginTag(HtmlTextWriterTag.Span);
				writer.Write(HttpUtility.HtmlEncode(" %>"));
				writer.RenderEndTag();
			}

			writer.WriteEndTag("span");
		}

		/// <summary>
		/// Возвращает текст выражения, сформированный из настроек этого контрола
		/// </summary>
		public string GetExpressionText()
		{
			// Combines the current prefix and expression input values into one expression string.
			return BXDynamicExpressionHelper.GetExpressionText(this.PrefixText, this.ExpressionText, false);
		}

		/// <summary>
		/// Senitizes the specified text and distributes to the properties of this provider
		/// </summary>
		/// <param name="text">The text to parse.</param>
		/// <param name="decode">if set to <c>true</c> [decode is required].</param>
		public bool ParseExpressionText(string text, bool decode)
		{
			string prefix, expression;
			// Prefix and expression are assigned even when parsing fails, replacing the current
			// values with whatever the helper returned.
			bool success = BXDynamicExpressionHelper.ParseExpressionText(text, decode, out prefix, out expression);
			PrefixText = prefix;
			ExpressionText = expression;
			return success;
		}

		/// <summary>
		/// Returns true when either posted value differs from the current one. Both values are
		/// compared and applied, so a changed prefix does not skip the expression.
		/// </summary>
		public bool LoadData(BXParamsBag<string> paramsBag)
		{
			if (paramsBag == null)
				throw new ArgumentNullException("paramsBag");
			this.EnsureChildControls();
			bool dataChanged = false;
			string prefixValue = paramsBag[_prefix.UniqueID];
			if (!String.Equals(prefixValue, this.PrefixText))
			{
				this.PrefixText = prefixValue;
				dataChanged = true;
			}
			string expressionValue = paramsBag[_expression.UniqueID];
			if (!String.Equals(expressionValue, this.ExpressionText))
			{
				this.ExpressionText = expressionValue;
				if (!dataChanged)
					dataChanged = true;
			}

			return dataChanged;
		}

		#endregion

	}
}
