/*
 * Supplies editor views for two component parameter kinds: a two-pane list whose selection may
 * include user-added custom values, and a text color value with a clickable swatch. The static
 * event listener answers the provider-discovery command with a new factory instance. Accepts,
 * ProvideEditorView and ProvideWysiwygRegistrator then either build a server control or return
 * JavaScript function source that builds the view on the client. Each server view reads its value
 * from the component's Parameters in SettingsFromComponent and takes new values from post data or
 * a params bag. It writes the value back in SettingsToComponent unless SuppressSettingsToComponent
 * is set. The list stores its selection as CSV text, and the color view stores the raw string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections.Specialized;

using Nordenex.Components;
using Nordenex.Services.Js;
using Nordenex.Components.Editor;
using Nordenex.DataTypes;
using Nordenex.UI;
using Nordenex.Services.Text;
using Nordenex.Services;
using Nordenex.Modules;

namespace Nordenex.UI
{
	[BXMessageReceiver]
	internal class BXExtendedComponentParameterViewFactory : IBXComponentParameterViewProvider
	{
		#region Static Data

		/// <summary>
		/// Accepts matches these exact runtime types, so a subclass of either parameter class is
		/// not accepted here.
		/// </summary>
		private static readonly Type[] accepts = new Type[] { typeof(BXParamDoubleListWithCustomAdd), typeof(BXParamColor) };

		#endregion

		#region Constructor

		/// <summary>
		/// Instances are created only by GetParameterViewProviders.
		/// </summary>
		private BXExtendedComponentParameterViewFactory() { }

		#endregion 

		#region Events

		[BXEventListener("Nordenex.Components.GetParameterViewProviders")]
		public static void GetParameterViewProviders(BXCommand command)
		{
			// Each time the discovery command runs, it adds a fresh factory as an Ok result keyed
			// by the factory's full type name.
			command.AddCommandResult(
				typeof(BXExtendedComponentParameterViewFactory).FullName,
				new BXCommandResult(BXCommandResultType.Ok, new BXExtendedComponentParameterViewFactory())
			);
		}

		#endregion

		#region IBXComponentParameterViewProvider Members

		public bool Accepts(BXParam parameter)
		{
			// Array.IndexOf compares the exact runtime type, so this is true only for the two
			// listed classes.
			return Array.IndexOf<Type>(accepts, parameter.GetType()) == -1 ? false : true;
		}

		public BXComponentParameterView ProvideEditorView(BXParam parameter, BXComponent component, string parameterKey)
		{
			// The "is" checks also admit subclasses, unlike Accepts; any other type ends in the
			// InvalidOperationException below.
			if (parameter is BXParamDoubleListWithCustomAdd)
				return new DoubleListWithCustomAddView(component, parameterKey, (BXParamDoubleListWithCustomAdd)parameter);
			if (parameter is BXParamColor)
				return new ColorView(component, parameterKey, (BXParamColor)parameter);

			throw new InvalidOperationException("Parameter type is not supported");
		}

		public BXWysiwygEditorRegistrator ProvideWysiwygRegistrator(BXParam parameter, BXComponentParameterViewRegistrationOptions options)
		{
			BXWysiwygEditorRegistrator temp = new BXWysiwygEditorRegistrator();
			// For an unsupported parameter type, the returned registrator keeps its
			// RegistratorFunction unset instead of throwing.
			if (parameter is BXParamDoubleListWithCustomAdd)
				temp.RegistratorFunction = DoubleListWithCustomAddView.GetRegistratorFunction((BXParamDoubleListWithCustomAdd)parameter, options);
			else if (parameter is BXParamColor)
				temp.RegistratorFunction = ColorView.GetRegistratorFunction((BXParamColor)parameter, options);

			return temp;
		}

		#endregion

		#region BXParamDoubleListWithCustomAdd view

		/// <summary>
		/// Server-side view for the double list: it keeps the available items and the ordered
		/// selection, and renders a placeholder div plus a script that creates the client widget
		/// around it.
		/// </summary>
		private class DoubleListWithCustomAddView
			: BXComponentParameterView, IPostBackDataHandler, IParamClientSideActionParticipantControl
		{
			#region Private Data

			/// <summary>
			/// These five settings are copied once from the parameter in the constructor and later
			/// embedded in the client script by the instance BuildCustomData.
			/// </summary>
			private string customValuePrefix;
			private string prompt;
			private string defaultValue;
			private string customValueTextFormat;
			private string addButtonTitle;
			/// <summary>
			/// A null selection means nothing is selected; SettingsToComponent then stores an empty
			/// string.
			/// </summary>
			private string[] selectedValues;
			private ListItem[] values;

			#endregion

			#region Constructor

			public DoubleListWithCustomAddView(BXComponent component, string parameterKey, BXParamDoubleListWithCustomAdd param) :
				base(component, parameterKey)
			{
				customValuePrefix = param.CustomValuePrefix;
				prompt = param.Prompt;
				defaultValue = param.DefaultCustomValue;
				customValueTextFormat = param.CustomValueTextFormat;
				addButtonTitle = param.AddButtonTitle;
			}

			#endregion

			#region Public Data
			public string[] SelectedValues
			{
				get
				{
					// Only this getter replaces a null field with an empty array; the field itself
					// stays null until this property is read.
					if (selectedValues == null)
						selectedValues = new string[0];

					return selectedValues;
				}
				set { selectedValues = value; }
			}

			public ListItem[] Values
			{
				get
				{
					if (values == null)
						values = new ListItem[0];

					return values;
				}
			}

			#endregion

			#region Private Members

			/// <summary>
			/// Parses the CSV and compares it with the current selection by count, then element by
			/// element with invariant-culture comparison. The selection is replaced only when they
			/// differ, and the result says whether it changed. Example: if the current selection is
			/// ["a","b"] and the CSV parses to ["a","c"], the counts match, the second element
			/// differs, the selection becomes ["a","c"] and the method returns true. An empty
			/// string with a non-empty selection sets the selection to null and returns true.
			/// </summary>
			private bool LoadData(string dataStr)
			{
				int selLen = selectedValues == null ? 0 : selectedValues.Length;
				List<string> newSelectedValues = string.IsNullOrEmpty(dataStr) ? null : BXStringUtility.CsvToList(dataStr);
				bool dataModified = selLen != (newSelectedValues == null ? 0 : newSelectedValues.Count);
				if (!dataModified)
				{
					// Indexing newSelectedValues is in range here because both counts are equal;
					// with a count of zero the loop never touches the null list.
					for (int i = 0; i < selLen; i++)
					{
						if (!String.Equals(selectedValues[i], newSelectedValues[i], StringComparison.InvariantCulture))
						{
							dataModified = true;
							break;
						}
					}
				}

				if (dataModified)
					selectedValues = newSelectedValues == null ? null : newSelectedValues.ToArray();

				return dataModified;
			}

			private static string[] GetSelectedValues(BXComponent component, string parameterKey)
			{
				if (component == null)
					throw new ArgumentNullException("component");

				if (string.IsNullOrEmpty(parameterKey))
					throw new ArgumentException("Is not assigned!", "parameterKey");

				// A missing key and an empty stored value both give null rather than an empty
				// array.
				string propVal = component.Parameters.ContainsKey(parameterKey) ? component.Parameters[parameterKey] : string.Empty;
				List<string> propSelected = string.IsNullOrEmpty(propVal) ? null : BXStringUtility.CsvToList(propVal);
				if (propSelected == null)
					return null;

				return propSelected.ToArray();
			}

			/// <summary>
			/// Emits a JavaScript object literal of localized captions, each JS-encoded inside
			/// single quotes.
			/// </summary>
			private static void BuildCaptions(StringBuilder target, string addButtonTitle)
			{
				target.Append("{HeaderAvailable:'");
				target.Append(BXJSUtility.Encode(BXLoc.GetModuleMessage("main", "BXComponentParameterDoubleList.AvailableFields")));

				target.Append("',HeaderSelected:'");
				target.Append(BXJSUtility.Encode(BXLoc.GetModuleMessage("main", "BXComponentParameterDoubleList.SelectedFields")));

				target.Append("',TitleUp:'");
				target.Append(BXJSUtility.Encode(BXLoc.GetModuleMessage("main", "GridViewSettings.ButtonText.MoveUp")));

				target.Append("',TitleDown:'");
				target.Append(BXJSUtility.Encode(BXLoc.GetModuleMessage("main", "GridViewSettings.ButtonText.MoveDown")));

				target.Append("',TitleRemove:'");
				target.Append(BXJSUtility.Encode(BXLoc.GetModuleMessage("main", "Kernel.Delete")));

				target.Append("',TitleAddCustom:'");
				// A null AddButtonTitle falls back to the localized generic add caption.
				target.Append(BXJSUtility.Encode(addButtonTitle ?? BXLoc.GetModuleMessage("main", "Kernel.Add")));

				target.Append("'}");
			}

			/// <summary>
			/// Appends only the Captions, UseCsv and CustomAddOptions properties without enclosing
			/// braces, so callers supply the braces and the comma before the next property.
			/// </summary>
			private static void AddCommonData(StringBuilder target, string customValuePrefix, string prompt, string defaultValue, string textFormat, string addButtonTitle)
			{
				target.Append("Captions:");
				BuildCaptions(target, addButtonTitle);

				target.Append(",UseCsv:true,CustomAddOptions:");
				// The prefix falls back to "@" when encoding returns null. DefaultValue and
				// ValueFormat become a bare JavaScript null instead of a quoted string.
				target.AppendFormat(
					"{{Allow:true,Prefix:'{0}',Prompt:'{1}',DefaultValue:{2},ValueFormat:{3}}}",
					BXJSUtility.Encode(customValuePrefix) ?? "@",
					BXJSUtility.Encode(prompt),
					defaultValue == null ? "null" : ("'" + BXJSUtility.Encode(defaultValue) + "'"),
					textFormat == null ? "null" : ("'" + BXJSUtility.Encode(textFormat) + "'")
				);
			}

			/// <summary>
			/// Overload for the registrator path: it reads items and the selection straight from
			/// options.Component. When the SkipValueHandling flag is set, it emits empty arrays for
			/// both.
			/// </summary>
			private static void BuildCustomData(StringBuilder target, BXComponentParameterViewRegistrationOptions options, BXParamDoubleListWithCustomAdd param)
			{
				target.Append('{');

				AddCommonData(target, param.CustomValuePrefix, param.Prompt, param.DefaultCustomValue, param.CustomValueTextFormat, param.AddButtonTitle);

				target.Append(",Items:");
				// This is true only when the SkipValueHandling bit is clear.
				if ((options.Flags & BXComponentParameterViewRegistrationOptionsFlags.SkipValueHandling) != BXComponentParameterViewRegistrationOptionsFlags.SkipValueHandling)
					BXComponentParameterViewHelper.ParameterValuesToJsonArray(options.Component, options.ParameterName, target);
				else
					target.Append("[]");

				target.Append(",SelectedValues:");
				if ((options.Flags & BXComponentParameterViewRegistrationOptionsFlags.SkipValueHandling) != BXComponentParameterViewRegistrationOptionsFlags.SkipValueHandling)
					BXComponentParameterViewHelper.ArrayToJson(GetSelectedValues(options.Component, options.ParameterName), target);
				else
					target.Append("[]");

				target.Append('}');
			}
			/// <summary>
			/// Overload for Render: it uses the view's own fields and adds NameForValueInput, set
			/// to UniqueID, the same key that LoadData looks up in the params bag.
			/// </summary>
			private void BuildCustomData(StringBuilder target)
			{
				target.Append("{NameForValueInput:'");
				target.Append(BXJSUtility.Encode(UniqueID));
				target.Append("',");

				AddCommonData(target, customValuePrefix, prompt, defaultValue, customValueTextFormat, addButtonTitle);

				target.Append(",Items:[");
				// needComma puts a comma before every element except the first, keeping the array
				// literal valid.
				bool needComma = false;
				if (values != null && values.Length > 0)
				{
					foreach (var item in values)
					{
						if (needComma)
							target.Append(',');
						else
							needComma = true;

						target.AppendFormat(
							"{{text:'{0}',value:'{1}'}}",
							BXJSUtility.Encode(item.Text),
							BXJSUtility.Encode(item.Value)
						);
					}
				}

				target.Append("],SelectedValues:[");
				needComma = false;
				{
					if (selectedValues != null && selectedValues.Length > 0)
						foreach (var selected in selectedValues)
						{
							if (needComma)
								target.Append(',');
							else
								needComma = true;

							target.Append('\'');
							target.Append(BXJSUtility.Encode(selected));
							target.Append('\'');
						}
				}
				target.Append("]}");
			}

			#endregion

			#region Public members

			/// <summary>
			/// Returns JavaScript function source rather than a control. The function rejects
			/// options that are not registration options, merges in the server-built data and
			/// creates the double list. Throws if options is null or has no component.
			/// </summary>
			public static string GetRegistratorFunction(BXParamDoubleListWithCustomAdd param, BXComponentParameterViewRegistrationOptions options)
			{
				if (options == null)
					throw new ArgumentNullException("options");

				if (options.Component == null)
					throw new InvalidOperationException("Component is not found!");

				StringBuilder sb = new StringBuilder();
				sb.Append("function(options){if(!(options&&options instanceof Nordenex.ComponentParameterRegistrationOptions))return null;");
				sb.Append("var customData=options.getCustomData();");
				sb.Append("var addData=");
					BuildCustomData(sb, options, param);
					// The merge copies only properties missing from the client's custom data, so
					// values already set on the client take precedence over server ones.
					sb.Append(";for(var p in addData)if(!(p in customData))customData[p]=addData[p];");
				sb.Append("return Nordenex.ComponentParameterViewDoubleList.create(options);}");

				return sb.ToString();
			}

			#endregion

			#region Overrides

			/// <summary>
			/// Loads both the current selection and the list of available items from the component.
			/// </summary>
			protected override void SettingsFromComponent()
			{
				string propName = ParameterKey;
				selectedValues = GetSelectedValues(Component, propName);
				values = BXComponentParameterViewHelper.ParameterValuesToListItemArray(Component, propName);
			}

			protected override void SettingsToComponent()
			{
				if (SuppressSettingsToComponent)
					return;

				string propName = ParameterKey;
				// A null or empty selection is stored as an empty string; otherwise it is stored
				// as CSV.
				Component.Parameters[propName] = selectedValues == null || selectedValues.Length <= 0 ? string.Empty : BXStringUtility.ListToCsv(selectedValues);
			}

			public override bool LoadData(BXParamsBag<string> paramsBag)
			{
				if (paramsBag == null)
					throw new ArgumentNullException("paramsBag");

				// A missing key is treated as an empty string, which clears any current selection
				// through LoadData.
				return LoadData(paramsBag.ContainsKey(UniqueID) ? paramsBag[UniqueID] : string.Empty);
			}

			protected override void Render(HtmlTextWriter writer)
			{
				// The script below finds this placeholder div by the same id through
				// getElementById, so the two must stay in step.
				string uniqueId = ClientID + ClientIDSeparator + "PlaceHolder";

				writer.AddAttribute(HtmlTextWriterAttribute.Id, uniqueId);
				writer.RenderBeginTag(HtmlTextWriterTag.Div);
				writer.RenderEndTag();

				StringBuilder tmp = new StringBuilder();
				BuildCustomData(tmp);
				writer.WriteBeginTag("script");
				writer.WriteAttribute("type", "text/javascript");
				writer.Write('>');
				// The arguments are the component's client id, the parameter key, this view's
				// ClientID, the placeholder id, a true flag and the custom data object built
				// above.
				writer.WriteLine("Nordenex.ComponentParameterViewDoubleList.create(Nordenex.ComponentParameterRegistrationOptions.create('{0}','{1}','{2}',document.getElementById('{3}'),true,{4}));",
					Component.ClientID, ParameterKey, ClientID, uniqueId, tmp
				);
				tmp.Length = 0;

				writer.WriteEndTag("script");
			}

			/// <summary>
			/// Marks that post data arrived and whether it changed the selection. ASP.NET calls
			/// RaisePostDataChangedEvent only after a true result, and that method does nothing
			/// here.
			/// </summary>
			bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection)
			{
				this.ArePostDataReceived = true;
				this.AreSettingsLoadedFromPostData = LoadData(postCollection[postDataKey]);
				return this.AreSettingsLoadedFromPostData;
			}
			void IPostBackDataHandler.RaisePostDataChangedEvent()
			{
			}

			#endregion

			#region IParamClientSideActionParticipantControl Members

			/// <summary>
			/// Client-side actions address the view's outer ClientID.
			/// </summary>
			string IParamClientSideActionParticipantControl.GetClientID()
			{
				return ClientID;
			}

			#endregion
		}

		#endregion

		#region BXParamColor view

		/// <summary>
		/// Server-side view for a color value: a text input beside a swatch whose background
		/// follows the typed value. Clicking the swatch opens a color picker.
		/// </summary>
		private class ColorView : BXComponentParameterView, IPostBackDataHandler, IParamClientSideActionParticipantControl
		{
			#region Constructor

			public ColorView(BXComponent component, string parameterKey, BXParamColor param) :
				base(component, parameterKey) { }

			#endregion

			#region Static functions

			/// <summary>
			/// Builds the same input and swatch on the client, with ids formed as id plus '_Value'
			/// and '_Pick', and without the picker. The initial value comes from the custom data's
			/// SelectedValues. String.Format has no arguments here, so its only effect is turning
			/// each doubled brace into a single one.
			/// </summary>
			public static string GetRegistratorFunction(BXParamColor param, BXComponentParameterViewRegistrationOptions options)
			{
				if (options == null)
					throw new ArgumentNullException("options");

				if (options.Component == null)
					throw new InvalidOperationException("Component is not found!");

				return String.Format(@"
function(options)
{{
	if(!(options && options instanceof Nordenex.ComponentParameterRegistrationOptions))
		return null;
	var id = options.getViewId();
	if(!Nordenex.TypeUtility.isNotEmptyString(id))
		id = options.getComponentId() + '_' + options.getParameterName();
	
	var div = document.createElement('DIV');
	var input, indicator, hack;
	div.id = id;
	{{
		var d1 = document.createElement('DIV');
		div.appendChild(d1);		
		{{
			input = document.createElement('INPUT');
			input.type = 'text';					
			input.id = id + '_Value';
			input.className = 'bx-input-parameter';
			d1.appendChild(input);
		}}

		var d2 = document.createElement('DIV');
		div.appendChild(d2);
		d2.style.width = '200px';
		d2.style.height = '5px';
		{{
			var d21 = document.createElement('DIV');
			d2.appendChild(d21);			
			d21.style.border = '1px solid black';
			{{
				var d211 = indicator = document.createElement('DIV');
				d21.appendChild(d211);				
				d211.id = id + '_Pick';
				d211.style.height = '3px'; 
				d211.style.backgroundColor = 'White'; 
			}}
		}}		
	}}
	
	input.onkeyup = function()
	{{
		try {{ indicator.style.backgroundColor = input.value }} catch(e) {{ indicator.style.backgroundColor = ''}};
	}};
	input.onchange = function()
	{{
		try {{ indicator.style.backgroundColor = input.value }} catch(e) {{ indicator.style.backgroundColor = ''}};
		if (view.changeEvent)
			view.changeEvent.fire(view);
	}};

	var view = 
	{{
		getComponentId: function(){{ return this._componentId; }},
		setComponentId: function(value){{ this._componentId = value;}},
		getParameterName: function(){{ return this._parameterName; }},
		setParameterName: function(value){{ this._parameterName = value; }},
		getValue: function() {{ return input.value; }},
		setValue: function(value) 
		{{ 
			input.value = value; 
			try {{ indicator.style.backgroundColor = input.value }} catch(e) {{ indicator.style.backgroundColor = ''}};
		}},
		getCustomData: function()
		{{
			if(this._customData == null)
				this._customData = new Object();
			return this._customData;
		}},
		setCustomData: function(value)
		{{
			this._customData = value;
		}},
		prepare: function()
		{{ 
		
		}},
		addChangeListener: function(listener)
		{{
			if(!this.changeEvent)
				this.changeEvent = new Nordenex.EventPublisher();
			this.changeEvent.addListener(listener);
		}},	
		removeModelStateChangeListener: function(listener)
		{{
			if(this.changeEvent == null) return;
			this.changeEvent.removeListener(listener);
		}}
	}};

	view.setComponentId(options.getComponentId());
	view.setParameterName(options.getParameterName());

	var cdata = options.getCustomData();	
	view.setCustomData(cdata);
	
	if (cdata && cdata.SelectedValues)
		view.setValue(cdata.SelectedValues);

	return Nordenex.ComponentParameterInfo.create(options.getComponentId(), options.getParameterName(), [div], view);
}}
");
			}

			#endregion

			#region Members

			/// <summary>
			/// Holds the current color string. ReadData normalizes a null posted value to an empty
			/// string before storing it.
			/// </summary>
			private string val;

			protected override void SettingsFromComponent()
			{
				// A missing key yields the empty-string default.
				val = Component.Parameters.GetString(ParameterKey, "");
			}

			protected override void SettingsToComponent()
			{
				if (SuppressSettingsToComponent)
					return;

				Component.Parameters[ParameterKey] = val;
			}

			/// <summary>
			/// Treats null as an empty string and compares with ordinal equality; the result is
			/// true only when the value changed. Example: with val "#fff" and a null posted value,
			/// "" differs, so val becomes "" and the method returns true.
			/// </summary>
			private bool ReadData(string value)
			{
				value = value ?? "";
				if (val == value)
					return false;

				val = value;
				return true;
			}

			#endregion

			#region Overrides

			public override bool LoadData(BXParamsBag<string> paramsBag)
			{
				if (paramsBag == null)
					throw new ArgumentNullException("paramsBag");

				string newVal;
				// A missing key counts as an empty string, so a non-empty value is cleared.
				if (!paramsBag.TryGetValue(UniqueID, out newVal))
					newVal = "";

				return ReadData(newVal);
			}

			/// <summary>
			/// Registers the picker's stylesheet and scripts, then a startup script keyed by
			/// ClientID that wires the swatch to toggle a shared picker and write the chosen color
			/// into the input. The element ids it formats must match the "Pick" and "Value" ids
			/// written in Render. The picker is destroyed, and its handler removed, on the
			/// OnBeforeCloseDialog custom event.
			/// </summary>
			protected override void OnPreRender(EventArgs e)
			{
				base.OnPreRender(e);

				BXPage.RegisterThemeStyle("colorpicker.css");
				BXPage.Scripts.RequireUtils();
				BXPage.RegisterScriptInclude(@"~/nordenex/js/Main/BXColorPicker.js");

				ScriptManager.RegisterStartupScript(
					this,
					GetType(),
					ClientID,
					String.Format(@"
	(function() {{
		var picker = new Nordenex.UI.ColorPicker();
		picker.zIndex = 10000;
		
		var indicator = document.getElementById('{0}');
		var input = document.getElementById('{1}');

		indicator.onclick = function()
		{{
			picker.Toggle(
				this, 
				function(sender, color) 
				{{ 
					input.value = color; 
					try {{ indicator.style.backgroundColor = color }} catch(e) {{ indicator.style.backgroundColor = ''}};
				}}
			);
		}};
		try {{ indicator.style.backgroundColor = input.value }} catch(e) {{ indicator.style.backgroundColor = ''}};

		input.onkeyup = input.onchange = function()
		{{
			try {{ indicator.style.backgroundColor = input.value }} catch(e) {{ indicator.style.backgroundColor = ''}};
		}};

		var handler = function()
		{{
			picker.Destroy();
			picker = null;
			jsUtils.removeCustomEvent('OnBeforeCloseDialog', handler);
		}};

		jsUtils.addCustomEvent('OnBeforeCloseDialog', handler);
	}})();
",
						ClientID + ClientIDSeparator + "Pick",
						ClientID + ClientIDSeparator + "Value"
				   ),
					true
				);
			}

			/// <summary>
			/// The input is named by UniqueID, which ASP.NET passes as the postDataKey read in
			/// LoadPostData. The swatch is rendered white, and the startup script then colors it
			/// from the input value.
			/// </summary>
			protected override void Render(HtmlTextWriter writer)
			{
				writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
				writer.RenderBeginTag(HtmlTextWriterTag.Div);

				// Text input
				writer.AddStyleAttribute("float", "left");
				writer.AddStyleAttribute("margin-right", "5px");
				writer.RenderBeginTag(HtmlTextWriterTag.Div);

				writer.AddAttribute(HtmlTextWriterAttribute.Type, "text");
				writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID + ClientIDSeparator + "Value");
				writer.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID);
				writer.AddAttribute(HtmlTextWriterAttribute.Value, val ?? "");
				writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-input-parameter");
				writer.RenderBeginTag(HtmlTextWriterTag.Input);
				writer.RenderEndTag();

				writer.RenderEndTag();

				// color indicator
				writer.Write(
					"<div style=\"width: 25px; height: 25px; float: left\"><div style=\"border: 1px solid black\"><div id=\"{0}\" style=\"height: 23px; background-color: White; cursor: pointer\"></div></div></div>",
					ClientID + ClientIDSeparator + "Pick"
				);

				writer.RenderEndTag();
			}

			/// <summary>
			/// Same pattern as the list view: it records receipt of post data and whether the value
			/// changed.
			/// </summary>
			bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection)
			{
				this.ArePostDataReceived = true;
				this.AreSettingsLoadedFromPostData = ReadData(postCollection[postDataKey]);
				return this.AreSettingsLoadedFromPostData;
			}
			void IPostBackDataHandler.RaisePostDataChangedEvent()
			{
			}

			#endregion

			#region IParamClientSideActionParticipantControl Members

			/// <summary>
			/// Unlike the list view, this returns the inner text input's id rather than the outer
			/// div's.
			/// </summary>
			string IParamClientSideActionParticipantControl.GetClientID()
			{
				return ClientID + ClientIDSeparator + "Value";
			}

			#endregion
		}
		#endregion
	}
}
