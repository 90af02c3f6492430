/*
 * A server control that creates a component by name during OnInit, passes the control's attributes
 * to it as parameters, and adds it to its own child controls. In design mode the component is
 * wrapped in a BXComponentPanel. In view mode with EnableAjax set, it goes inside an update panel
 * that enables client-side ajaxifying. Otherwise it is added directly. An unknown or failing
 * component is replaced by an error literal, and exceptions are also logged. Attributes live in a
 * case-insensitive StateBag, reached both through Attributes and through IAttributeAccessor.
 */
using System;
using System.Web;
using System.Web.UI;
using Nordenex.Services;
using Nordenex.Configuration;
using Nordenex.Security;
using Nordenex.UI;
using Nordenex.Main;
using Nordenex.Components;
using System.Web.UI.WebControls;

namespace Nordenex.UI
{
	public class IncludeComponent : System.Web.UI.Control, IAttributeAccessor, INamingContainer
	{
		#region Private Class

		/// <summary>
		/// During init, this update panel registers the ajaxifier script with the page's
		/// TemplateRequisite. On each render, it queues a startup script that passes the panel's
		/// own element to window.AJAXifyComponent when that function exists.
		/// </summary>
		private class AjaxifierUpdatePanel : UpdatePanel
		{
			protected override void OnInit(System.EventArgs e)
			{
				base.OnInit(e);

				TemplateRequisite tr = TemplateRequisite.GetCurrent(this.Page);

				if (tr != null)
				{
					tr.RegisterAjaxifyerScript();
				}
			}

			/// <summary>
			/// The script key includes ClientID, so each panel's call is registered under its own
			/// key. setTimeout with 0 defers the call until the current script has finished.
			/// </summary>
			protected override void Render(HtmlTextWriter writer)
			{
				// Register the following JavaScript so it runs after the control has been rendered.
				System.Web.UI.ScriptManager.RegisterStartupScript(this, this.GetType(),
					this.ClientID + "_AJAXIFY", string.Format(
					"window.setTimeout(function(){{ if (window.AJAXifyComponent) {{ window.AJAXifyComponent(document.getElementById('{0}')); }} }}, 0);", this.ClientID), true);

				base.Render(writer);
			}
		}

		#endregion

		
		#region Fields
		private string component;
		private BXComponent instance;
		private BXOverrideMode overrideMode;
		#endregion

		#region Properties
		public BXOverrideMode OverrideMode
		{
			get { return overrideMode; }
			set { overrideMode = value; }
		}
		public BXComponent Component
		{
			get { return instance; }
		}
		public string ComponentName
		{
			get { return component; }
			set { component = value; }
		}
		
		new public HttpContext Context
		{
			get { return base.Context; }
		}

		/// <summary>
		/// The values true and false parse in any letter case. Any other text counts as true only
		/// when it is Y in any case, so 'y' gives true and '1' gives false. A missing attribute
		/// gives false.
		/// </summary>
		public bool EnableAjax
		{
			get
			{
				if (Attributes["EnableAjax"] != null)
				{
					bool result;
					if (!bool.TryParse(Attributes["EnableAjax"], out result))
					{
						return String.Equals(this.Attributes["EnableAjax"], "Y", StringComparison.OrdinalIgnoreCase);
					}

					return result;
				}

				return false;
			}
		}

		/// <summary>
		/// Returns the nearest enclosing BXComponent found by walking up the Parent chain, or null
		/// when none encloses this control.
		/// </summary>
		internal BXComponent ParentComponent
		{
			get
			{
				Control c = this.Parent;

				while (c != null)
				{
					BXComponent component = c as BXComponent;
					if (component != null)
					{
						return component;
					}
					c = c.Parent;
				}

				return null;
			}
		}
		#endregion

		#region Constructors
		public IncludeComponent()
		{
		}

		public IncludeComponent(string componentName, string template)
		{
			this.component = componentName;
			this.Attributes["Template"] = template;
		}
		#endregion

		#region Methods
		/// <summary>
		/// Each of the three setters writes the attribute and, once OnInit has created the
		/// instance, the same key in its Parameters, so calls made before or after init both reach
		/// the component.
		/// </summary>
		public void SetDesignMode(string value)
		{
			Attributes["DesignMode"] = value;
			if (this.instance != null)
				instance.Parameters["DesignMode"] = value;
		}

		public void SetDesignSite(string value)
		{
			this.Attributes["@site"] = value;
			if (this.instance != null)
				instance.Parameters["@site"] = value;
		}

		public void SetDesignLang(string value)
		{
			this.Attributes["@lang"] = value;
			if (this.instance != null)
				instance.Parameters["@lang"] = value;
		}

		/// <summary>
		/// Always adds a Literal. Its text is set only when the ComponentsShowError option reads
		/// true, its default; set to false, the literal stays empty.
		/// </summary>
		private void ShowError(Exception ex)
		{
			var literal = new Literal();
			// Encode mode HTML-encodes the message before output.
			literal.Mode = LiteralMode.Encode;

			//В конфиге стоит флаг, управляющий показом ошибки пользователю
			if (BXOptionManager.GetOption<bool>("main", "ComponentsShowError", true))
			{
				literal.Text = (ex == null) ? BXMain.GetModuleMessage("UI", "ComponentLoadError") : ex.Message;
			}
			this.Controls.Add(literal);
		}

		#endregion

		#region Lifecycle Callbacks
		protected override void Render(HtmlTextWriter writer)
		{
			base.Render(writer);
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);

			// An empty name, or one the component manager does not know, shows the generic error
			// without logging, since no exception occurs.
			if (String.IsNullOrEmpty(ComponentName) || !BXComponentManager.Exists(ComponentName))	
			{
				ShowError(null);
				return;
			}
			
			try
			{
				if (this.Page == null)
					throw new InvalidOperationException("Could not find page!");

				instance = BXComponentManager.CreateInstance(ComponentName);
				if (instance == null)
				{
					ShowError(null);
					return;
				}

				// Every attribute is copied into the component's parameters, overwriting any
				// existing entry with the same key.
				foreach (string param in this.Attributes.Keys)
				{
					if (instance.Parameters.ContainsKey(param))
						instance.Parameters[param] = this.Attributes[param];
					else 
						instance.Parameters.Add(param, this.Attributes[param]);
				}

				instance.overrideMode = overrideMode;
				instance.ID = this.ID;

				// Returns here in design mode, so EnableAjax has no effect while designing.
				if (BXConfigurationUtility.IsDesignMode)
				{
					BXComponentPanel panel = new BXComponentPanel(instance, this);
					this.Controls.Add(panel);
					return;
				}
				// поддержка ajax режима для компонентов 
				if (this.EnableAjax && BXConfigurationUtility.ShowMode == BXShowMode.View)
				{
					// If the page has no ScriptManager, the template requisite is asked for one.
					// Only when there is no requisite is a new ScriptManager added as a child of
					// this control.
					ScriptManager sm = ScriptManager.GetCurrent(Page);
					if (sm == null)
					{
						TemplateRequisite tr = TemplateRequisite.GetCurrent(Page);
						if (tr != null)
						{
							tr.RequireScriptManager();
						}
						else
						{
							// Special case, which we should hope will never come to pass
							Controls.Add(BXPage.CreateScriptManager());
						}
					}

					UpdatePanel up = new AjaxifierUpdatePanel();

					// The panel ID is derived from this control's ID, so an ID of news gives
					// up_news.
					up.ID = "up_" + this.ID;
					up.ContentTemplateContainer.Controls.Add(instance);

					this.Controls.Add(up);
				}
				else
				{
					this.Controls.Add(instance);
				}
			}
			catch (Exception ex)
			{
				// The error is shown in place and logged under a title that names the component.
				ShowError(ex);
				//запишем в лог информацию об ошибке
				BXLogService.LogAll(new BXLogMessage(ex, 0
					, BXLogMessageType.Error, string.Format("BXIncludeComponent ({0})", ComponentName)));
				return;
			}
		}
		#endregion

		#region Attribute Accessors
		private StateBag _attributeStorage;
		private AttributeCollection _attributes;

		/// <summary>
		/// Created on first use. The StateBag ignores case, so EnableAjax and enableajax address
		/// the same entry. It starts tracking view state if this control already does, so later
		/// changes are kept in view state.
		/// </summary>
		public AttributeCollection Attributes 
		{
			get 
			{
				if (this._attributes == null) 
				{
					if (this._attributeStorage == null) 
					{
						this._attributeStorage = new StateBag(true);
						if (this.IsTrackingViewState) 
						{
							((IStateManager)this._attributeStorage).TrackViewState();
						}
					}
					this._attributes = new AttributeCollection(this._attributeStorage);
				}
				return this._attributes;
			}
		}


		/// <summary>
		/// Reads the storage directly, returning null before any attribute has been set, without
		/// creating the collection.
		/// </summary>
		string IAttributeAccessor.GetAttribute(string key) 
		{
			if (this._attributeStorage == null) 
			{
				return null;
			}
			return (string)this._attributeStorage[key];
		}

		void IAttributeAccessor.SetAttribute(string key, string value) 
		{
			this.Attributes[key] = value;
		}
		#endregion

	}
}
