using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Nordenex.Components;
using Nordenex.DataTypes;

namespace Nordenex.UI
{
	/// <summary>
	/// Base of the controls that edit one parameter of a component. The view reads the parameter
	/// from the component, takes the posted value and writes it back to the component.
	/// </summary>
	public abstract class BXComponentParameterView : HtmlControl
	{
		private BXComponent _component;
		private string _parameterKey;
		private Dictionary<BXComponentParameterViewPostBackEventType, string> _postBackEventTriggers;

		protected bool _isPostBackHandlingCompleted;

		protected BXComponentParameterView(BXComponent component, string parameterKey)
		{
			_component = component;
			_parameterKey = parameterKey;
		}

		protected BXComponentParameterView(BXComponentParameterView sourceView)
		{
			SetupFromSourceView(sourceView);
		}

		#region Properties

		public BXComponent Component
		{
			get { return _component; }
		}

		public string ParameterKey
		{
			get { return _parameterKey; }
		}

		/// <summary>
		/// The type the component defines for the parameter.
		/// </summary>
		public virtual BXParamType ComponentParameterType
		{
			get { return Component.ParamsDefinition[ParameterKey].Type; }
		}

		/// <summary>
		/// Set once the page has passed post data to the view.
		/// </summary>
		public bool ArePostDataReceived { get; protected set; }

		/// <summary>
		/// Set when the posted data changed the view's settings.
		/// </summary>
		public bool AreSettingsLoadedFromPostData { get; protected set; }

		/// <summary>
		/// Keeps the view from writing its settings into the component.
		/// </summary>
		public bool SuppressSettingsToComponent { get; set; }

		/// <summary>
		/// Keeps the view from showing the component's settings when it renders.
		/// </summary>
		public bool SuppressComponentSettingsRendering { get; set; }

		/// <summary>
		/// Makes the view write its settings into the component after a postback even when the
		/// posted data changed nothing.
		/// </summary>
		protected bool ForceSettingsToComponent { get; set; }

		protected bool IsPostBack
		{
			get { return Page != null && Page.IsPostBack; }
		}

		protected ClientScriptManager ClientScript
		{
			get { return Page.ClientScript; }
		}

		#endregion

		#region Settings

		/// <summary>
		/// Loads the view from a bag of posted values keyed by UniqueID; returns true when the
		/// settings changed.
		/// </summary>
		public virtual bool LoadData(BXParamsBag<string> paramsBag)
		{
			return false;
		}

		protected abstract void SettingsFromComponent();

		protected abstract void SettingsToComponent();

		/// <summary>
		/// Writes the view's settings into the component.
		/// </summary>
		public void SaveSettings()
		{
			SettingsToComponent();
		}

		/// <summary>
		/// Finishes the postback once the post data have been loaded.
		/// </summary>
		public virtual void CompletePostBackHandling()
		{
			_isPostBackHandlingCompleted = true;
		}

		/// <summary>
		/// Takes the component and the parameter key of the view it wraps.
		/// </summary>
		public virtual void SetupFromSourceView(BXComponentParameterView sourceView)
		{
			if (sourceView == null)
				return;
			_component = sourceView.Component;
			_parameterKey = sourceView.ParameterKey;
		}

		#endregion

		#region Modification mode

		/// <summary>
		/// A plain view edits the value itself, so its mode is always Standard.
		/// </summary>
		public virtual BXComponentParameterModificationMode GetModificationMode()
		{
			return BXComponentParameterModificationMode.Standard;
		}

		public virtual void SetModificationMode(BXComponentParameterModificationMode modificationMode)
		{
			if (modificationMode != BXComponentParameterModificationMode.Standard)
				throw new NotSupportedException(String.Format(
					"'{0}' is not supported in current context!", Enum.GetName(typeof(BXComponentParameterModificationMode), modificationMode)));
		}

		#endregion

		#region PostBack triggers

		/// <summary>
		/// The client script that posts the page back on the given event, or null.
		/// </summary>
		public virtual string GetPostBackEventTrigger(BXComponentParameterViewPostBackEventType type)
		{
			string trigger;
			return _postBackEventTriggers != null && _postBackEventTriggers.TryGetValue(type, out trigger) ? trigger : null;
		}

		/// <summary>
		/// Sets the client script rendered into the event attribute.
		/// </summary>
		public virtual void SetPostBackEventTrigger(BXComponentParameterViewPostBackEventType type, string trigger)
		{
			if (_postBackEventTriggers == null)
				_postBackEventTriggers = new Dictionary<BXComponentParameterViewPostBackEventType, string>();
			_postBackEventTriggers[type] = trigger;
		}

		/// <summary>
		/// The client event attribute that carries the trigger.
		/// </summary>
		protected virtual string GetAssociatedClientEventName(BXComponentParameterViewPostBackEventType type)
		{
			return "onchange";
		}

		#endregion

		#region Life cycle

		/// <summary>
		/// On the first request the view takes its settings from the component; on a postback they
		/// come from the post data.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			if (!IsPostBack)
				SettingsFromComponent();
		}

		/// <summary>
		/// After a postback the loaded settings go to the component.
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			if (!IsPostBack)
				return;
			CompletePostBackHandling();
			if (AreSettingsLoadedFromPostData || ForceSettingsToComponent)
				SaveSettings();
		}

		/// <summary>
		/// After a postback the view shows the component's settings as they now stand.
		/// </summary>
		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			if (IsPostBack)
				SettingsFromComponent();
		}

		#endregion

		#region Rendering

		/// <summary>
		/// Writes name, id, the attributes and the postback triggers.
		/// </summary>
		protected override void RenderAttributes(HtmlTextWriter writer)
		{
			RenderAttributes(writer, null);
		}

		/// <summary>
		/// Same, with the values of some attributes replaced; an empty value leaves the attribute out.
		/// </summary>
		protected void RenderAttributes(HtmlTextWriter writer, IDictionary<string, string> overrides)
		{
			writer.WriteAttribute("name", UniqueID);
			writer.WriteAttribute("id", ClientID);
			foreach (string key in Attributes.Keys)
			{
				string value = Attributes[key];
				string overrideValue;
				if (overrides != null && overrides.TryGetValue(key, out overrideValue))
					value = overrideValue;
				if (!String.IsNullOrEmpty(value))
					writer.WriteAttribute(key, value, true);
			}
			if (_postBackEventTriggers != null)
				foreach (KeyValuePair<BXComponentParameterViewPostBackEventType, string> trigger in _postBackEventTriggers)
					if (!String.IsNullOrEmpty(trigger.Value))
						writer.WriteAttribute(GetAssociatedClientEventName(trigger.Key), trigger.Value, true);
		}

		#endregion
	}
}
