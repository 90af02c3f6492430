/*
 * Describes client-side behaviour for the editor's component parameter controls and builds the
 * JavaScript that runs it. The editor calls AdjustControls on the rendered controls, and each
 * action tags them or records the client id of a control it finds. RegisterClientScripts then
 * emits startup scripts that use that id, so it must run after AdjustControls; if it runs first,
 * the group-view scripts come out empty. GetRegistratorConstructionScript gives a JavaScript
 * object literal with a register(el, itemElementByIdFunc, contextId) method that binds the same
 * behaviour to an element created later. ParamClientSideActionPack nests actions and forwards both
 * calls to each of them.
 */
using System;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Collections.Generic;
using Nordenex;
using Nordenex.UI;
using Nordenex.Services.Js;

namespace Nordenex.Components.Editor
{
	/// <summary>
	/// Base action whose hooks do nothing by default, so a subclass overrides only the steps it
	/// needs.
	/// </summary>
	public class ParamClientSideAction
	{
		protected ParamClientSideActionType _paramClientSideActionType;

		public ParamClientSideActionType ParamClientSideActionType
		{
			get { return _paramClientSideActionType; }
		}

		/// <summary>
		/// Protected, so only subclasses create actions, and each fixes its own type tag here.
		/// </summary>
		protected ParamClientSideAction(ParamClientSideActionType paramClientSideActionType)
		{
			_paramClientSideActionType = paramClientSideActionType;
		}

		#region

		public virtual void AdjustParamPresentation(BXParam param, BXComponent component)
		{
		}

		/// <summary>
		/// Gets the controls rendered for one parameter; the subclasses here look only at the first
		/// element.
		/// </summary>
		public virtual void AdjustControls(Control[] controls, Page page)
		{
		}
	
		public virtual void RegisterClientScripts(Page page)
		{
		}


		/// <summary>
		/// Возвращает строку - текст JavaScript скрипта, который создает легкий создатель автоинстанс
		/// - объект, который регистрируется через метод register()
		/// </summary>
		/// <returns>Текст JavaScript скрипта, который создает легкий создатель автоинстанс</returns>
		public virtual string GetRegistratorConstructionScript()
		{
			// An empty string means the action has no registrator, and ParamClientSideActionPack
			// leaves empty scripts out of its composite.
			return string.Empty;
		}

		#endregion
	}

	#region Обнаружение страниц для SEF

	/// <summary>
	/// Hides or shows page-addressing controls by their CSS classes, driven by a checkbox: an
	/// instance is either the trigger or a participant tagged "sef" or "nonsef".
	/// </summary>
	[Obsolete("Use ParamClientSideActionGroupViewMember, ParamClientSideActionGroupViewSwitch, ParamClientSideActionGroupViewSelector", false)]
	public class ParamClientSideActionShowSefRelated: ParamClientSideAction
	{
		#region Fields

		protected bool _isTrigger;
		/// <summary>
		/// Null counts as non-SEF, because SetupParticipant compares it with Sef and a null never
		/// matches.
		/// </summary>
		private ParamClientSideActionShowSefRelatedParticipantType? _participantType = null;

		#endregion

		#region Constructor

		public ParamClientSideActionShowSefRelated()
			: base(ParamClientSideActionType.ShowSefRelated)
		{
		}

		public ParamClientSideActionShowSefRelated(bool isTrigger)
			: this()
		{
			_isTrigger = isTrigger;
		}

		public ParamClientSideActionShowSefRelated(ParamClientSideActionShowSefRelatedParticipantType participantType)
			: this()
		{
			_participantType = participantType;
		}

		#endregion

		#region Properties

		public bool IsTrigger
		{
			get { return _isTrigger; }
			set { _isTrigger = value; }
		}

		public ParamClientSideActionShowSefRelatedParticipantType? ParticipantType
		{
			get { return _participantType; }
			set { _participantType = value; }
		}

		#endregion

		#region ClientScript

		/// <summary>
		/// Only controls[0] is handled; _isTrigger chooses between wiring the checkbox and tagging
		/// a participant.
		/// </summary>
		public override void AdjustControls(Control[] controls, Page page)
		{
			if (controls == null || controls.Length == 0)
				return;

			if (_isTrigger)
				SetupTrigger(controls[0], page, true);
			else
				SetupParticipant(controls[0], page);
		}

		/// <summary>
		/// Searches control's subtree depth first. A checkbox-like control gets the onclick filter
		/// and ends its branch. Otherwise the first HtmlControl or WebControl met gets the
		/// "pageaddressingcontrol" class, and its descendants are searched without tagging.
		/// </summary>
		private void SetupTrigger(Control control, Page page, bool handleContainer)
		{
			if (control == null)
				throw new ArgumentNullException("control");

			// Falls back to the control's own page when none is passed; with neither, no scripts
			// are registered but the attributes are still set.
			Page p = page != null ? page : control.Page;
			if (p != null)
				ScriptManager.RegisterStartupScript(p, GetType(), "ParamClientSideActionShowSefRelated$Trigger",
					"window.ParamClientSideActionShowSefRelated$Trigger = function(elem, triggerElem){ \r\n" +
						"\t\t\t\t\t\tif(elem.className.indexOf('nonsef') >= 0) \r\n" +
						"\t\t\t\t\t\t\telem.style.display = triggerElem.checked ? 'none' : ''; \r\n" +
						"\t\t\t\t\t\telse if(elem.className.indexOf('sef') >= 0)\r\n" +
						"\t\t\t\t\t\t\telem.style.display = triggerElem.checked ? '' : 'none';\r\n" +
						"\t\t\t\t\t\t}\r\n" +
						"\t\t\t\t\t\t", true);

			if (control is BXComponentParameterViewYesNo || control is HtmlInputCheckBox || control is CheckBox)
			{
				((IAttributeAccessor)control).SetAttribute("onclick", "Nordenex.ComponentParametersEditor.getInstance()" + ".filterSection(this, \"pageaddressingcontrol\", ParamClientSideActionShowSefRelated$Trigger);");
				// Runs the same filter once at load, so the sections match the checkbox's initial
				// state before any click.
				if (p != null)
					ScriptManager.RegisterStartupScript(p, GetType(), "ParamClientSideActionShowSefRelated$StartFilter",
						string.Format("Nordenex.ComponentParametersEditor.getInstance().filterSection(document.getElementById(\"{0}\"), \"pageaddressingcontrol\", ParamClientSideActionShowSefRelated$Trigger);", control.ClientID), true);
				return;				
			}
			else
			{
				// Once the outermost HtmlControl or WebControl is tagged, handleContainer turns
				// false for the recursion, so nested controls are not tagged as well.
				if (handleContainer)
				{
					HtmlControl hc = null;
					WebControl wc = null;

					if ((hc = control as HtmlControl) != null)
					{
						hc.Attributes["class"] = !string.IsNullOrEmpty(hc.Attributes["class"])
							? hc.Attributes["class"] + " pageaddressingcontrol"
							: "pageaddressingcontrol";
						handleContainer = false;
					}
					else if ((wc = control as WebControl)!= null)
					{
						wc.CssClass = !string.IsNullOrEmpty(wc.CssClass)
							? wc.CssClass + " pageaddressingcontrol"
							: "pageaddressingcontrol";
						handleContainer = false;
					}
				}
			}

			// A control that is neither an HtmlControl nor a WebControl passes handleContainer on
			// unchanged, so tagging moves down to its children.
			foreach (Control c in control.Controls)
				SetupTrigger(c, page, handleContainer);
		}

		/// <summary>
		/// Tags only the first HtmlControl or WebControl found depth first and stops there. For
		/// example, an existing class "row" becomes "row pageaddressingcontrol nonsef".
		/// </summary>
		private void SetupParticipant(Control control, Page page)
		{
			if (control == null)
				throw new ArgumentNullException("control");

			string classNameSuffix = _participantType == ParamClientSideActionShowSefRelatedParticipantType.Sef
				? "sef"
				: "nonsef";

			HtmlControl hc = control as HtmlControl;
			if (hc != null)
			{
				hc.Attributes["class"] = !string.IsNullOrEmpty(hc.Attributes["class"])
					? hc.Attributes["class"] + " pageaddressingcontrol " + classNameSuffix
					: "pageaddressingcontrol " + classNameSuffix;
				return;
			}

			WebControl wc = control as WebControl;
			if (wc != null)
			{
				wc.CssClass = !string.IsNullOrEmpty(wc.CssClass)
					? wc.CssClass + " pageaddressingcontrol " + classNameSuffix
					: "pageaddressingcontrol " + classNameSuffix;
				return;
			}

			foreach (Control c in control.Controls)
				SetupParticipant(c, page);
		}
		#endregion
	}

	#endregion

	#region Обнаружение групп параметров

	/// <summary>
	/// Base for actions that join a named client-side group view. Subclasses supply a member script
	/// for the page load and a fragment for the registrator.
	/// </summary>
	public abstract class ParamClientSideActionGroupView: ParamClientSideAction
	{
		#region Fields
		private string _viewId = string.Empty;
		#endregion

		#region Contructor
		/// <summary>
		/// An empty view id is rejected, because it is used both as a script key and as the client
		/// entry name.
		/// </summary>
		protected ParamClientSideActionGroupView(ParamClientSideActionType type, string viewId) : base(type)
		{
			if (string.IsNullOrEmpty(viewId))
				throw new ArgumentException("Is not defined!", "viewId");

			_viewId = viewId;
		}
		#endregion

		#region Properties
		public string ViewID
		{
			get { return _viewId; }
		}

		#endregion

		#region Methods

		#region protected

		protected abstract string GetClientScriptId();

		protected abstract string GetClientScript();

		#endregion

		#region public

		/// <summary>
		/// Registers two startup scripts, keyed with the page's type. The first is keyed by ViewID
		/// alone, so every action sharing a view adds one clear() of that view's entry. The second
		/// is keyed per action. Both are wrapped in typeof checks, so nothing runs when the client
		/// library is not loaded.
		/// </summary>
		public override void RegisterClientScripts(Page page)
		{
			base.RegisterClientScripts(page);

			ScriptManager.RegisterStartupScript(page, page.GetType(), ViewID, string.Format("if(typeof(Nordenex) != 'undefined' && typeof(Nordenex.ParamClientSideActionGroupView) != 'undefined'){{ Nordenex.ParamClientSideActionGroupView.ensureEntryCreated('{0}').clear(); }}", _viewId), true);
			ScriptManager.RegisterStartupScript(page, page.GetType(), GetClientScriptId(), string.Format("if(typeof(Nordenex) != 'undefined' && typeof(Nordenex.ParamClientSideActionGroupView) != 'undefined'){{ {0} }}", GetClientScript()), true);
		}

		/// <summary>
		/// Doubled braces are format escapes. register returns at once unless el has tagName and
		/// id. It then creates or fetches the view entry, sets contextId when one is given, and
		/// runs the subclass fragment with el in scope. The result ends with ';', which the pack's
		/// concatenation relies on.
		/// </summary>
		public override string GetRegistratorConstructionScript()
		{
			StringBuilder sb = new StringBuilder();

			sb.Append(string.Format("new Object({{ register: function(el, itemElementByIdFunc, contextId)" +
				"{{ if(!(typeof(el) == 'object' && 'tagName' in el && 'id' in el)) return; if(typeof(Nordenex) != 'undefined' && typeof(" +
				"Nordenex.ParamClientSideActionGroupView) != 'undefined'){{ var view = Nordenex.ParamClientSideActionGroupView.ensureEntryCreated('{0}');" +
				" if(contextId)view.setContextId(contextId);  {1} }} }} }});", _viewId, PrepareRegistratorConstructionScript()));
			
			return sb.ToString();
		}

		#endregion

		#region private

		/// <summary>
		/// The fragment runs inside register, so it must refer to the element as el.id rather than
		/// a server-side ClientID.
		/// </summary>
		protected abstract string PrepareRegistratorConstructionScript();

		#endregion

		#endregion
	}

	/// <summary>
	/// Binds a yes/no parameter control to a view, switching between the group named for "on" and
	/// the group named for "off".
	/// </summary>
	public class ParamClientSideActionGroupViewSwitch: ParamClientSideActionGroupView
	{
		#region Fields
			private string _id = string.Empty;
			private string _onGroupName = string.Empty;
			private string _offGroupName = string.Empty;
			/// <summary>
			/// Stays empty until AdjustControls finds a BXComponentParameterViewYesNo, and
			/// GetClientScript emits nothing while it is empty.
			/// </summary>
			private string _switchControlClientID = string.Empty;
		#endregion

		#region Constructor

		/// <summary>
		/// Only id is checked; either group name may be null or empty.
		/// </summary>
		public ParamClientSideActionGroupViewSwitch(string viewId, string id, string onGroupName, string offGroupName)
			:base(ParamClientSideActionType.GroupViewSwitch, viewId)
		{
			if (string.IsNullOrEmpty(id))
				throw new ArgumentException("Is not defined!", "id");

			_onGroupName = onGroupName;
			_offGroupName = offGroupName;
			_id = id;
		}
		#endregion

		#region Properties
		public string ID
		{
			get { return _id; }
		}
		public string OnGroupName
		{
			get { return _onGroupName; }
			set { _onGroupName = value; }
		}
		public string OffGroupName
		{
			get { return _offGroupName; }
			set { _offGroupName = value; }
		}
		#endregion

		#region Methods
		public override void AdjustControls(Control[] controls, Page page)
		{
			if (controls == null || controls.Length == 0)
				return;
		
			ProcessControl(controls[0]);
		}

		/// <summary>
		/// Depth-first search that keeps the first yes/no control found. Once the id is set, every
		/// later call returns at once, so a later AdjustControls call cannot replace it.
		/// </summary>
		private void ProcessControl(Control control)
		{
			if (control == null)
				throw new ArgumentNullException("control");

			if (!string.IsNullOrEmpty(_switchControlClientID))
				return;

			BXComponentParameterViewYesNo bxdbcpv = control as BXComponentParameterViewYesNo;
			if (bxdbcpv != null)
			{
				_switchControlClientID = bxdbcpv.ClientID;
				return;
			}

			foreach (Control c in control.Controls)
			{
				ProcessControl(c);
				if (!string.IsNullOrEmpty(_switchControlClientID))
					return;
			}
		}
	#endregion

		#region Overrides

		protected override string GetClientScriptId()
		{
			// Gives a key like "view1_sw1", which stays distinct from the bare ViewID key used for
			// the clear() script.
			return ViewID + "_" + _id;
		}

		protected override string GetClientScript()
		{
			if (string.IsNullOrEmpty(_switchControlClientID))
				return string.Empty;

			// Creates the client entry for this switch, then calls apply() 100 ms later through
			// setTimeout instead of straight away.
			return string.Format("Nordenex.ParamClientSideActionGroupViewSwitch.create('{0}', '{1}', '{2}', '{3}', '{4}'); window.setTimeout(function(){{ Nordenex.ParamClientSideActionGroupViewSwitch.getEntryById('{0}').apply(); }}, 100);",
				_id, ViewID, _switchControlClientID, _onGroupName, _offGroupName);
		}

		protected override string PrepareRegistratorConstructionScript()
		{
			StringBuilder sb = new StringBuilder();
			// Same as the page-load script, except that the switch element comes from el.id at
			// registration time.
			sb.AppendFormat("Nordenex.ParamClientSideActionGroupViewSwitch.create('{0}', '{1}', el.id, '{2}', '{3}'); window.setTimeout(function(){{ Nordenex.ParamClientSideActionGroupViewSwitch.getEntryById('{0}').apply(); }}, 100);", _id, ViewID, _onGroupName, _offGroupName);
			return sb.ToString();
		}

		#endregion
	}

	/// <summary>
	/// Binds a single-selection parameter control to a view, under its own id.
	/// </summary>
	public class ParamClientSideActionGroupViewSelector : ParamClientSideActionGroupView
	{
		#region Fields
		private string _id = string.Empty;
		private string _selectorControlClientID = string.Empty;
		#endregion

		#region Constructor

		public ParamClientSideActionGroupViewSelector(string viewId, string id)
			: base(ParamClientSideActionType.GroupViewSelector, viewId)
		{
			if (string.IsNullOrEmpty(id))
				throw new ArgumentException("Is not defined!", "id");

			_id = id;
		}
		#endregion

		#region Properties
		public string ID
		{
			get { return _id; }
		}
		#endregion

		#region Methods
		public override void AdjustControls(Control[] controls, Page page)
		{
			if (controls == null || controls.Length == 0)
				return;

			ProcessControl(controls[0]);
		}

		/// <summary>
		/// Same first-match, set-once depth-first search as in the switch, but it looks for
		/// BXComponentParameterViewSingleSelection.
		/// </summary>
		private void ProcessControl(Control control)
		{
			if (control == null)
				throw new ArgumentNullException("control");

			if (!string.IsNullOrEmpty(_selectorControlClientID))
				return;

			BXComponentParameterViewSingleSelection bxdbcpv = control as BXComponentParameterViewSingleSelection;
			if (bxdbcpv != null)
			{
				_selectorControlClientID = bxdbcpv.ClientID;
				return;
			}

			foreach (Control c in control.Controls)
			{
				ProcessControl(c);
				if (!string.IsNullOrEmpty(_selectorControlClientID))
					return;
			}
		}
		#endregion

		#region Overrides

		protected override string GetClientScriptId()
		{
			return ViewID + "_" + _id;
		}

		protected override string GetClientScript()
		{
			if (string.IsNullOrEmpty(_selectorControlClientID))
				return string.Empty;

			return string.Format("Nordenex.ParamClientSideActionGroupViewSelector.create('{0}', '{1}', '{2}'); window.setTimeout(function(){{ Nordenex.ParamClientSideActionGroupViewSelector.getEntryById('{0}').apply(); }}, 100);",
				_id, ViewID, _selectorControlClientID);
		}

		protected override string PrepareRegistratorConstructionScript()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("Nordenex.ParamClientSideActionGroupViewSelector.create('{0}', '{1}', el.id); window.setTimeout(function(){{ Nordenex.ParamClientSideActionGroupViewSelector.getEntryById('{0}').apply(); }}, 100);", _id, ViewID);
			return sb.ToString();
		}

		#endregion
	}

	/// <summary>
	/// Makes one parameter a member of one or more groups in a view, shown according to an Or or
	/// And condition.
	/// </summary>
	public class ParamClientSideActionGroupViewMember: ParamClientSideActionGroupView
	{
		#region Fields
		private string[] _groupNames;
		private string _id = string.Empty;
		private string _parameterId = string.Empty;
		/// <summary>
		/// Or is the default unless the four-argument constructor or the setter changes it.
		/// </summary>
		private ParamClientSideActionGroupViewMemberDisplayCondition _displayCondition
			= ParamClientSideActionGroupViewMemberDisplayCondition.Or;
		private string _memberControlClientID = string.Empty;
		#endregion

		#region Constructor

		/// <summary>
		/// parameterId is checked before groupNames. ID defaults to parameterId, and at least one
		/// group name is required.
		/// </summary>
		public ParamClientSideActionGroupViewMember(string viewId, string parameterId, params string[] groupNames)
			: base(ParamClientSideActionType.GroupViewMember, viewId)
		{
			if (string.IsNullOrEmpty(parameterId))
				throw new ArgumentException("Is not defined!", "parameterId");


			_parameterId = parameterId;
			_id = parameterId;

			if (groupNames == null || groupNames.Length == 0)
				throw new ArgumentException("Is not defined!", "groupNames");

			_groupNames = groupNames;
		}

		/// <summary>
		/// Same as the three-argument constructor, but sets a separate ID that must not be empty.
		/// </summary>
		public ParamClientSideActionGroupViewMember(string viewId, string parameterId, string id, string[] groupNames)
			: this(viewId, parameterId, groupNames)
		{
			if (string.IsNullOrEmpty(id))
				throw new ArgumentException("Is not defined!", "id");

			_id = id;
		}

		/// <summary>
		/// Its id argument goes through the params constructor, so it becomes both ParameterID and
		/// ID.
		/// </summary>
		public ParamClientSideActionGroupViewMember(string viewId, string id, string[] groupNames,
			ParamClientSideActionGroupViewMemberDisplayCondition displayCondition)
			: this(viewId, id, groupNames)
		{
			_displayCondition = displayCondition;
		}
		#endregion

		#region Properties
		public string ID
		{
			get { return _id; }
		}

		public string ParameterID
		{
			get { return _parameterId; }
		}

		public string[] GroupNames
		{
			get { return _groupNames; }
		}

		public ParamClientSideActionGroupViewMemberDisplayCondition DisplayCondition
		{
			get { return _displayCondition; }
			set { _displayCondition = value; }
		}
		#endregion

		#region Methods
		public override void AdjustControls(Control[] controls, Page page)
		{
			if (controls == null || controls.Length == 0)
				return;

			ProcessControl(controls[0]);
		}

		private void ProcessControl(Control control)
		{
			if (control == null)
				throw new ArgumentNullException("control");

			if (!string.IsNullOrEmpty(_memberControlClientID))
				return;

			// Any control implementing IParamClientSideActionParticipantControl qualifies, and its
			// id comes from GetClientID() instead of ClientID.
			IParamClientSideActionParticipantControl bxdbcpv = control as IParamClientSideActionParticipantControl;
			if (bxdbcpv != null)
			{
				_memberControlClientID = bxdbcpv.GetClientID();
				return;
			}

			foreach (Control c in control.Controls)
			{
				ProcessControl(c);
				if (!string.IsNullOrEmpty(_memberControlClientID))
					return;
			}
		}
		#endregion

		#region Overrides

		protected override string GetClientScriptId()
		{
			return ViewID + "_" + _id;
		}

		protected override string GetClientScript()
		{
			if (string.IsNullOrEmpty(_memberControlClientID))
				return string.Empty;

			// Encodes each name with BXJSUtility.Encode, quotes it, and joins with " ,", so
			// {"a","b"} becomes 'a' ,'b'.
			StringBuilder sbGroupNames = new StringBuilder();
			foreach (string gn in _groupNames)
			{
				if (sbGroupNames.Length > 0)
					sbGroupNames.Append(" ,");
				sbGroupNames.Append("'");
				sbGroupNames.Append(BXJSUtility.Encode(gn));
				sbGroupNames.Append("'");
			}

			// Makes sure the groups exist, then adds the member with its ID, ParameterID and
			// control id. The condition is passed as the result of or() or and(), and the group
			// array is passed again for the member.
			return string.Format("Nordenex.ParamClientSideActionGroupView.getEntryById('{0}').ensureGroupsCreated([{1}], false); Nordenex.ParamClientSideActionGroupView.getEntryById('{0}').ensureMemberCreated('{2}', '{3}', '{4}', Nordenex.ParamClientSideActionGroupViewMemberDisplayCondition.{5}(), [{1}]);", new object[] { ViewID, sbGroupNames.ToString(), _id, _parameterId, _memberControlClientID, _displayCondition == ParamClientSideActionGroupViewMemberDisplayCondition.Or ? "or" : "and" });
		}

		protected override string PrepareRegistratorConstructionScript()
		{
			StringBuilder sbGroupNames = new StringBuilder();
			foreach (string gn in _groupNames)
			{
				if (sbGroupNames.Length > 0)
					sbGroupNames.Append(" ,");
				sbGroupNames.Append("'");
				sbGroupNames.Append(BXJSUtility.Encode(gn));
				sbGroupNames.Append("'");
			}

			StringBuilder sb = new StringBuilder();
			// Same calls as the page-load script, with the member element taken from el.id.
			sb.AppendFormat("Nordenex.ParamClientSideActionGroupView.getEntryById('{0}').ensureGroupsCreated([{1}], false); Nordenex.ParamClientSideActionGroupView.getEntryById('{0}').ensureMemberCreated('{2}', '{3}', el.id, Nordenex.ParamClientSideActionGroupViewMemberDisplayCondition.{4}(), [{1}]);", new object[] { ViewID, sbGroupNames.ToString(), _id, _parameterId, _displayCondition == ParamClientSideActionGroupViewMemberDisplayCondition.Or ? "or" : "and" });
			return sb.ToString();
		}
		#endregion
	}

	#endregion

	#region ParamClientSideActionPack

	/// <summary>
	/// Composite action that forwards script registration to its items and merges their
	/// registrators into one object.
	/// </summary>
	public class ParamClientSideActionPack : ParamClientSideAction, IEnumerable<ParamClientSideAction>
	{
		#region Fields
		/// <summary>
		/// Created lazily; a null list counts as empty everywhere.
		/// </summary>
		private List<ParamClientSideAction> _items;
		#endregion

		#region Constructor
		public ParamClientSideActionPack() : base(ParamClientSideActionType.Pack)
		{ }

		/// <summary>
		/// Copies the sequence, so later changes to the source do not affect the pack.
		/// </summary>
		public ParamClientSideActionPack(IEnumerable<ParamClientSideAction> items) : base(ParamClientSideActionType.Pack)
		{
			if(items != null)
				_items = new List<ParamClientSideAction>(items);
		}
		#endregion

		#region Method
		/// <summary>
		/// Returns a new array, so changing it leaves the pack's list unchanged.
		/// </summary>
		public ParamClientSideAction[] GetItems()
		{
			int length = (_items != null ? _items.Count : 0);

			ParamClientSideAction[] result = new ParamClientSideAction[length];
			for (int i = 0; i < length; i++)
				result[i] = _items[i];

			return result;
		}
		#endregion

		#region Indexer

		/// <summary>
		/// With no list the count is 0, so any index throws ArgumentOutOfRangeException.
		/// </summary>
		public ParamClientSideAction this[int index]
		{
			get
			{
				int size = _items != null ? _items.Count : 0;
				if (index < 0 || index >= size)
					throw new System.ArgumentOutOfRangeException("index", string.Format("Index is out of range! Items count is '{0}', index is '{1}'.", size, index));

				return _items[index];
			}
			set
			{
				int size = _items != null ? _items.Count : 0;
				if (index < 0 || index >= size)
					throw new System.ArgumentOutOfRangeException("index", string.Format("Index is out of range! Items count is '{0}', index is '{1}'.", size, index));

				_items[index] = value;
			}
		}

		#endregion

		#region AddItem, DeleteItem
		/// <summary>
		/// Rejects null and rejects the same item twice; these classes do not override Equals, so
		/// IndexOf compares references.
		/// </summary>
		public void AddItem(ParamClientSideAction item)
		{
			if (item == null)
				throw new ArgumentNullException("item");

			if(_items != null && _items.Count > 0 && _items.IndexOf(item) >= 0)
				throw new InvalidOperationException("Item already exists!");

			if (_items == null)
				_items = new List<ParamClientSideAction>();

			_items.Add(item);
		}

		/// <summary>
		/// Removing an item that is not present, or removing from an empty pack, does nothing.
		/// </summary>
		public void RemoveItem(ParamClientSideAction item)
		{
			if (item == null)
				throw new ArgumentNullException("item");

			if (_items == null || _items.Count == 0)
				return;

			_items.Remove(item);
		}

		public void RemoveItemByIndex(int index)
		{
			int size = _items != null ? _items.Count : 0;
			if (index < 0 || index >= size)
				throw new System.ArgumentOutOfRangeException("index", string.Format("Index is out of range! Items count is '{0}', index is '{1}'.", size, index));

			_items.RemoveAt(index);
		}
		#endregion

		#region IEnumerable<ParamClientSideAction> Members

		/// <summary>
		/// Enumerating an empty pack creates the list as a side effect.
		/// </summary>
		System.Collections.Generic.IEnumerator<ParamClientSideAction> System.Collections.Generic.IEnumerable<ParamClientSideAction>.GetEnumerator()
		{
			if (_items == null)
				_items = new List<ParamClientSideAction>();

			return _items.GetEnumerator();
		}

		#endregion

		#region IEnumerable Members

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			if (_items == null)
				_items = new List<ParamClientSideAction>();
			
			return _items.GetEnumerator();
		}

		#endregion

		#region Override Methods

		/// <summary>
		/// Forwards to each item in list order, so nested packs register their items recursively.
		/// </summary>
		public override void RegisterClientScripts(Page page)
		{
			base.RegisterClientScripts(page);

			int size = _items != null ? _items.Count : 0;
			if(size == 0)
				return;

			for(int i = 0; i < size; i++)
				_items[i].RegisterClientScripts(page);

		}

		/// <summary>
		/// Each non-empty child script is stored in registrator_i, where i is the item's list
		/// index, so indexes can skip. With items 0 empty and 1 set, only registrator_1 appears.
		/// register is called on each with the same arguments, and with no items register is an
		/// empty function.
		/// </summary>
		public override string GetRegistratorConstructionScript()
		{
			StringBuilder sb = new StringBuilder();

			sb.Append("new Object({ register: function(el, itemElementByIdFunc, contextId){");

			int size = _items != null ? _items.Count : 0;
			for(int i = 0; i < size; i++)
			{
				string constructionScript = _items[i].GetRegistratorConstructionScript();
				if (!string.IsNullOrEmpty(constructionScript))
				{
				sb.AppendFormat("var registrator_{0} = {1} ", i.ToString(), constructionScript);
					sb.AppendFormat("if(typeof(registrator_{0}) == \"object\" && typeof(registrator_{0}.register) == \"function\"){{ registrator_{0}.register(el, itemElementByIdFunc, contextId); }} ", i.ToString(), constructionScript);
				}
			}

			sb.Append("} });");

			return sb.ToString();
		}
		#endregion
	}

	#endregion
}
