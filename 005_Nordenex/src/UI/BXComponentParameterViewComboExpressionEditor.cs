/*
 * Lets a user edit one component parameter either through a wrapped parameter view or as an
 * ASP.NET expression, switching between the two on the client. SetupFromSourceView must supply the
 * wrapped view before child controls are built, because EnsureChildControls throws otherwise. The
 * wrapped view, an expression editor, a switch button and a hidden field holding the lowercase
 * mode name are created together. The hidden field carries the mode across postbacks, where OnLoad
 * and LoadData read it back. SettingsFromComponent picks the mode from the stored parameter text,
 * SettingsToComponent writes through the active editor, and Render hides the inactive one.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Nordenex;
using Nordenex.Components;
using Nordenex.DataTypes;
using Nordenex.Services.Text;

namespace Nordenex.UI
{
	/// <summary>
	/// Компонент, позволяющий пользователю модифицировать параметры компонента и устанавливать выражения.
	/// При использовании данного представления доступны две опции: 
	/// непосредственное модифицирование параметра и установка выражения к параметру, которое выполнится при обработке страницы.
	/// </summary>
	public class BXComponentParameterViewComboExpressionEditor : BXComponentParameterView, INamingContainer
	{
		public BXComponentParameterViewComboExpressionEditor(BXComponentParameterView componentParameterView)
			: base(componentParameterView)
		{ }

		#region Выражения, используемые в AutoPostBack обработке

		/// <summary>
		/// Приблизительное регулярное выражение выражение для обнаружении Asp.Net-ного выражения <example><%$ code %></example>.
		/// </summary>
		private static readonly Regex _rxAspDynamicExpression = new Regex(
			@"<%\s*\$(?<code>.*?)?%>", RegexOptions.Compiled | RegexOptions.CultureInvariant);

		#endregion

		#region Свойства и иные члены

		#region Настройки, задаваемые жестко
		/// <summary>
		/// Устанавливает режим редактирования и данные для отображения из данных.
		/// </summary>
		/// <param name="sourceView"></param>
		public override void SetupFromSourceView(BXComponentParameterView sourceView)
		{
			base.SetupFromSourceView(sourceView);
			if (sourceView == null)
				throw new ArgumentNullException("sourceView");
			// The stored view becomes a child control and the source of ComponentParameterType and
			// of postback triggers. Its suppress flag is lifted only inside SettingsToComponent.
			_componentParameterView = sourceView;
			// Предотвращаем двойную установку свойств параметров в компонент.
			_componentParameterView.SuppressSettingsToComponent = true;
		}

		public override BXParamType ComponentParameterType
		{
			get 
			{
				if (_componentParameterView == null)
					throw new InvalidOperationException("ComponentParameterView is not defined!");
				return _componentParameterView.ComponentParameterType;
			}
		}

		private BXComponentParameterView _componentParameterView;
		#endregion
		#region Настройки режима модификации свойства
		/// <summary>
		/// Возвращает или задает текущий режим представления модификации параметра.
		/// </summary>
		public override BXComponentParameterModificationMode GetModificationMode()
		{
			// An unset mode reads as Standard.
			return _modificationMode ?? BXComponentParameterModificationMode.Standard;
		}
		/// <summary>
		/// Возвращает или задает текущий режим представления модификации параметра.
		/// </summary>
		public override void SetModificationMode(BXComponentParameterModificationMode modificationMode)
		{
			// The first call always proceeds, because the stored value starts as null.
			if (_modificationMode == modificationMode)
				return;

			// Any mode other than these two throws NotSupportedException.
			if (modificationMode != BXComponentParameterModificationMode.Standard &&
				modificationMode != BXComponentParameterModificationMode.Expression)
			{
				throw new NotSupportedException(String.Format(
					"'{0}' is not supported in current context!", Enum.GetName(typeof(BXComponentParameterModificationMode), modificationMode)));
			}

			_modificationMode = modificationMode;
			// ensure if Child Controls has been created.
			EnsureChildControls();
			// EnsureChildControls guarantees the hidden field exists. The value stored here, e.g.
			// "expression", is what posts back and is parsed case-insensitively in OnLoad and
			// LoadData.
			_selectedModeHidden.Value = _modificationMode.ToString().ToLowerInvariant();

			// In Expression mode the wrapped view is told to skip rendering component settings.
			ComponentParameterView.SuppressComponentSettingsRendering = 
				(_modificationMode == BXComponentParameterModificationMode.Expression);
		}

		private BXComponentParameterModificationMode? _modificationMode = null;
		/// <summary>
		/// Texts that are going to be rendered on modification mode switch button depending on current modification mode.
		/// </summary>
		private Dictionary<BXComponentParameterModificationMode, string> _switchButtonValues;
		/// <summary>
		/// Returns value for modification mode switch button {HtmlInputButton}.
		/// If not set return default value.
		/// </summary>
		/// <param name="modificatioMode"></param>
		/// <returns></returns>
		public string GetModificationModeSwitchButtonValue(BXComponentParameterModificationMode modificatioMode)
		{
			string text = null;
			// An override set through SetModificationModeSwitchButtonValue wins. Otherwise the
			// default text is used, which throws for modes other than Standard and Expression.
			bool exists = _switchButtonValues != null && _switchButtonValues.TryGetValue(modificatioMode, out text);
			if (!exists)
				text = GetModificationModeSwitchButtonDefaultValue(modificatioMode);
			return text;
		}

		public void SetModificationModeSwitchButtonValue(BXComponentParameterModificationMode modificatioMode, string value)
		{
			// The dictionary is created on the first non-empty value. A null or empty value
			// removes that mode's override, so the default text returns.
			if (_switchButtonValues == null)
			{
				if (!String.IsNullOrEmpty(value))
				{
					_switchButtonValues = new Dictionary<BXComponentParameterModificationMode, string>();
					_switchButtonValues.Add(modificatioMode, value);
				}
			}
			else
			{
				if (!String.IsNullOrEmpty(value))
					_switchButtonValues[modificatioMode] = value;
				else
				{
					if (_switchButtonValues.ContainsKey(modificatioMode))
						_switchButtonValues.Remove(modificatioMode);
				}
			}
		}

		public string GetModificationModeSwitchButtonDefaultValue(BXComponentParameterModificationMode modificatioMode)
		{
			switch (modificatioMode)
			{
				case BXComponentParameterModificationMode.Standard:
					return "Abc";
				case BXComponentParameterModificationMode.Expression:
					return "<%$";
				default:
					throw new NotSupportedException(String.Format(
						"'{0}' is unknown in current context!", Enum.GetName(typeof(BXComponentParameterModificationMode), modificatioMode)));
			}
		}

		private bool _showModificationModeSwitchButton = true;
		/// <summary>
		/// Indicates if modification mode swith button rendering
		/// </summary>
		public bool ShowModificationModeSwitchButton
		{
			get { return _showModificationModeSwitchButton; }
			set { _showModificationModeSwitchButton = value; }
		}
		#endregion

		#region Доступ к отображаемым компонентам - дочерним контролам

		public BXComponentParameterView ComponentParameterView
		{
			get { return _componentParameterView; }
		}

		private BXExpressionEditor _expressionEditor;

		internal BXExpressionEditor ExpressionEditor
		{
			get
			{
				EnsureChildControls();
				return _expressionEditor;
			}
		}
		#endregion

		#region Настройка редактирования и представления выражения

		public bool DisplayExpressionTags
		{
			get { return ExpressionEditor.DisplayExpressionTags; }
			set { ExpressionEditor.DisplayExpressionTags = value; }
		}

		public bool DisplayDelimiter
		{
			get { return ExpressionEditor.DisplayDelimiter; }
			set { ExpressionEditor.DisplayDelimiter = value; }
		}

		#endregion 

		#endregion

		#region Methods
		#region ControlLifeCycle methods
		/// <summary>
		/// Fails until SetupFromSourceView has set the wrapped view, since CreateChildControls adds
		/// it as a child.
		/// </summary>
		protected override void EnsureChildControls()
		{
			if (_componentParameterView == null)
				throw new InvalidOperationException("ComponentParameterView is not defined!");
			base.EnsureChildControls();
		}

		private HtmlInputButton _switchButton;
		private HtmlInputHidden _selectedModeHidden;

		protected override void CreateChildControls()
		{
			// Clearing first lets the tree be rebuilt without duplicate children.
			if (Controls.Count > 0)
				Controls.Clear();

			_componentParameterView.ID = "ParamView";
			Controls.Add(_componentParameterView);

			_expressionEditor = new BXExpressionEditor();
			_expressionEditor.ID = "ExpEd";
			Controls.Add(_expressionEditor);

			_switchButton = new HtmlInputButton();
			_switchButton.ID = "SwitchBtn";
			Controls.Add(_switchButton);

			_selectedModeHidden = new HtmlInputHidden();
			_selectedModeHidden.ID = "SelectedMode";
			// The hidden field starts with the current mode, or Standard if none has been set.
			BXComponentParameterModificationMode mode = GetModificationMode();
			_selectedModeHidden.Value = mode.ToString().ToLowerInvariant();
			Controls.Add(_selectedModeHidden);

			// The script switches the client view's mode, then labels the button with the mode the
			// next click leads to. After switching to Standard ({1}) it shows the Expression text
			// ({4}); after switching to Expression ({2}) it shows the Standard text ({3}). Enum
			// members are passed as integers to compare with the client's current ID.
			_switchButton.Attributes.Add("onclick", String.Format(
				"var view = Nordenex.ComponentParametersEditor.getInstance().getView('{0}'); " +
				"view.switchModificationMode(); " +
				"if(view.getModificationMode().getCurrentID() == {1}){{ this.value = '{4}'; }}" +
				"else if(view.getModificationMode().getCurrentID() == {2}){{ this.value = '{3}'; }}" +
				"else{{ this.value = '???'; }}",
				ClientID,
				Convert.ToInt32(BXComponentParameterModificationMode.Standard),
				Convert.ToInt32(BXComponentParameterModificationMode.Expression),
				GetModificationModeSwitchButtonValue(BXComponentParameterModificationMode.Standard),
				GetModificationModeSwitchButtonValue(BXComponentParameterModificationMode.Expression)));
		}
		#endregion

		#region AutoPostBack Services
		/// <summary>
		/// Triggers belong to the wrapped view; EnsureChildControls first checks that it is set and
		/// added.
		/// </summary>
		public override string GetPostBackEventTrigger(BXComponentParameterViewPostBackEventType type)
		{
			// ensure if Child Controls has been created.
			EnsureChildControls();
			// call to ParameterView's method.
			return ComponentParameterView.GetPostBackEventTrigger(type);
		}

		public override void SetPostBackEventTrigger(BXComponentParameterViewPostBackEventType type, string trigger)
		{
			// ensure if Child Controls has been created.
			EnsureChildControls();
			// call to ParameterView's method.
			ComponentParameterView.SetPostBackEventTrigger(type, trigger);
		}
		#endregion

		#region Load & Save & Render methods
		/// <summary>
		/// The client view is registered with the client IDs of the wrapped view, expression editor
		/// and hidden field, under a key that includes ClientID, so each instance registers once.
		/// On postback the hidden value is parsed case-insensitively into the mode before
		/// base.OnLoad runs, and an unrecognized value makes Enum.Parse throw.
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
			// ensure if Child Controls has been created.
			EnsureChildControls();

			// Handle peculiar postback parts.
			_componentParameterView.CompletePostBackHandling();

			// Register client view.
			ClientScript.RegisterClientScriptBlock(this.GetType(), ClientID + ClientIDSeparator + "RegisterView", String.Format(
				@"Nordenex.ComponentParametersEditor.getInstance().setView('{0}', Nordenex.ComponentParameterViewComboExpressionEditor.create('{0}', '{1}', '{2}', '{3}', '{4}'));",
				ClientID, ParameterKey, _componentParameterView.ClientID, _expressionEditor.ClientID, _selectedModeHidden.ClientID),
				true);

			// Reset settings mode flag.
			if (IsPostBack)
			{
				// Correct control's modification mode setted by user.
				if (!String.IsNullOrEmpty(_selectedModeHidden.Value))
					SetModificationMode((BXComponentParameterModificationMode)Enum.Parse(
						typeof(BXComponentParameterModificationMode), _selectedModeHidden.Value, true));
				// Settings has already been reloaded during postback.
				AreSettingsLoadedFromPostData = true;
			}

			base.OnLoad(e);
		}

		/// <summary>
		/// Returns true if the mode changed or the active editor reports changed data. Example: in
		/// Standard mode, a bag holding "expression" under the hidden field's UniqueID switches the
		/// mode to Expression and sets wasModeChange. Only the expression editor then loads, and
		/// the wrapped view's data is left unread.
		/// </summary>
		public override bool LoadData(BXParamsBag<string> paramsBag)
		{
			if (paramsBag == null)
				throw new ArgumentNullException("paramsBag");

			// ensure if Child Controls has been created.
			EnsureChildControls();
			// Resolve changes in user setted mode.
			BXComponentParameterModificationMode currentModificationMode = GetModificationMode();
			BXComponentParameterModificationMode incomingModificationMode = BXComponentParameterModificationMode.Standard;
			// A missing or empty entry means Standard.
			string incomingModificationModeString = paramsBag.ContainsKey(_selectedModeHidden.UniqueID) ?
				paramsBag[_selectedModeHidden.UniqueID] : string.Empty;
			if (!String.IsNullOrEmpty(incomingModificationModeString))
				incomingModificationMode = (BXComponentParameterModificationMode)Enum.Parse(
					typeof(BXComponentParameterModificationMode), incomingModificationModeString, true);
			bool wasModeChange = false;
			// Negative process...
			if (currentModificationMode != incomingModificationMode)
			{
				SetModificationMode(incomingModificationMode);
				wasModeChange = true;
			}
			// Step down.
			bool wasStandardChange = false;
			bool wasExpressionChange = false;
			if (incomingModificationMode == BXComponentParameterModificationMode.Standard)
				// Standard the most simple mode.
				wasStandardChange = _componentParameterView.LoadData(paramsBag);
			else if (incomingModificationMode == BXComponentParameterModificationMode.Expression)
				wasExpressionChange = _expressionEditor.LoadData(paramsBag);
			// return true if some changes should be reloaded into component
			return wasModeChange || wasStandardChange || wasExpressionChange;
		}

		protected override void SettingsFromComponent()
		{
			EnsureChildControls();
			// A missing or empty parameter value selects Standard.
			string parameterValue = Component.Parameters.ContainsKey(ParameterKey) ? Component.Parameters[ParameterKey] : string.Empty;
			if (String.IsNullOrEmpty(parameterValue))
			{
				SetModificationMode(BXComponentParameterModificationMode.Standard);
			}
			else
			{
				// The value counts as an expression when the pattern finds "<%", optional
				// whitespace and "$", then any text up to "%>", as in "<%$ AppSettings:Title %>".
				// Plain text such as "Title" stays in Standard mode.
				bool hasNoExpression = _rxAspDynamicExpression.IsMatch(parameterValue);
				if (!hasNoExpression)
				{
					SetModificationMode(BXComponentParameterModificationMode.Standard);
				}
				else
				{
					SetModificationMode(BXComponentParameterModificationMode.Expression);
					// Only in Expression mode is the stored text handed to the editor to parse.
					_expressionEditor.ParseExpressionText(parameterValue, true);
				}
			}
		}

		protected override void SettingsToComponent()
		{
			if (SuppressSettingsToComponent)
				return;

			EnsureChildControls();
			BXComponentParameterModificationMode mode = GetModificationMode();
			// In Expression mode the editor's text replaces the parameter value directly.
			if (mode == BXComponentParameterModificationMode.Expression)
				Component.Parameters[ParameterKey] = _expressionEditor.GetExpressionText();
			else
			{
				// The wrapped view writes only while its suppress flag is false. The flag is
				// lifted just for this save and then restored, so the view does not write again on
				// its own.
				_componentParameterView.SuppressSettingsToComponent = false;
				_componentParameterView.SaveSettings();
				_componentParameterView.SuppressSettingsToComponent = true;
			}
		}

		protected override void Render(HtmlTextWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			// ensure if Child Controls has been created.
			EnsureChildControls();
			BXComponentParameterModificationMode currentMode = GetModificationMode();
			// Both editors are always rendered, with the inactive one hidden by display:none, so
			// the client script can switch without a postback. The button shows the other mode's
			// text, matching the onclick script.
			if (currentMode == BXComponentParameterModificationMode.Expression)
			{
				_switchButton.Value = GetModificationModeSwitchButtonValue(BXComponentParameterModificationMode.Standard);
				_componentParameterView.Attributes.CssStyle.Add(HtmlTextWriterStyle.Display, "none");
			}
			else
			{
				_switchButton.Value = GetModificationModeSwitchButtonValue(BXComponentParameterModificationMode.Expression);
				_expressionEditor.Attributes.CssStyle.Add(HtmlTextWriterStyle.Display, "none");
			}
			_componentParameterView.RenderControl(writer);
			_expressionEditor.RenderControl(writer);
			if (ShowModificationModeSwitchButton)
				_switchButton.RenderControl(writer);
			// The hidden field is rendered even when the button is hidden, so the current mode
			// still posts back.
			_selectedModeHidden.RenderControl(writer);
		}
		#endregion
		#endregion
	}
}
