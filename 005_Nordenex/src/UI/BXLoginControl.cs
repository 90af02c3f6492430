using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.ComponentModel;

using Nordenex.Services;

namespace Nordenex.UI {
	/// <summary>
	/// Объект ASP.NET для отображения контрола авторизации на сайте.
	/// </summary>
	[ToolboxData("<{0}:BXLoginControl runat=server></{0}:BXLoginControl>")]
	[DefaultProperty("Text")]
	public class BXLoginControl : WebControl, IPostBackDataHandler {

		TextBox _tbxLogin;
		TextBox _tbxPassword;
		RequiredFieldValidator _vldrLogin;
		RequiredFieldValidator _vldrPassword;

		/// <summary>
		/// Управляющий элемен объекта WebControl.
		/// </summary>
		public BXLoginControl() {
		}

		/// <summary>
		/// OnInit WebControl.
		/// </summary>
		/// <param name="e">EventArgs.</param>
		protected override void OnInit(EventArgs e) {

			base.OnInit(e);

			// Login and password are not kept between requests; after a postback they hold only
			// what was posted.
			EnableViewState = false;

			if (Page == null) {
				throw new HttpException("Could not find page!");
			}

			// Needed because the posted fields belong to child text boxes, not to this control's
			// UniqueID; without it LoadPostData would never be called.
			Page.RegisterRequiresPostBack(this);
		}

		/// <summary>
		/// CreateChildControls - создать управляющие элементы.
		/// </summary>
		protected override void CreateChildControls() {
			// Clearing first keeps a second call from adding duplicate children with the same IDs.
			Controls.Clear();

			_tbxLogin = new TextBox();
			_tbxLogin.ID = "tbxLogin";
			Controls.Add(_tbxLogin);

			_tbxPassword = new TextBox();
			_tbxPassword.ID = "tbxPassword";
			_tbxPassword.TextMode = TextBoxMode.Password;
			Controls.Add(_tbxPassword);

			_vldrLogin = new RequiredFieldValidator();
			_vldrLogin.ID = "vldrLogin";
			// ControlToValidate takes the text box ID, which resolves because both controls share
			// this control's naming scope.
			_vldrLogin.ControlToValidate = _tbxLogin.ID;
			_vldrLogin.ErrorMessage = "RequiredFieldValidator";
			_vldrLogin.Display = ValidatorDisplay.Dynamic;
			_vldrLogin.Text = "*";
			Controls.Add(_vldrLogin);

			_vldrPassword = new RequiredFieldValidator();
			_vldrPassword.ID = "vldrPassword";
			_vldrPassword.ControlToValidate = _tbxPassword.ID;
			_vldrPassword.ErrorMessage = "RequiredFieldValidator";
			_vldrPassword.Display = ValidatorDisplay.Dynamic;
			_vldrPassword.Text = "*";
			Controls.Add(_vldrPassword);

			ChildControlsCreated = true;
		}

		/// <summary>
		/// RenderBeginTag.
		/// </summary>
		/// <param name="writer">Текстовые данные в поток.</param>
		public override void RenderBeginTag(HtmlTextWriter writer) {
		    // An empty picture div is written before the outer div, so it sits outside it;
		    // RenderEndTag closes only the auth_table div opened below.
		    writer.AddAttribute(HtmlTextWriterAttribute.Class,"auth_picture");
		    writer.RenderBeginTag(HtmlTextWriterTag.Div);
		    writer.RenderEndTag();

		    writer.AddAttribute(HtmlTextWriterAttribute.Class,"auth_table");
		    writer.RenderBeginTag(HtmlTextWriterTag.Div);
		}

		/// <summary>
		/// RenderContents - Возвращает html-код контрола.
		/// </summary>
		/// <param name="writer">Текстовые данные в поток.</param>
		protected override void RenderContents(HtmlTextWriter writer) {

			writer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
			writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
			writer.AddAttribute(HtmlTextWriterAttribute.Border, "0");
			writer.RenderBeginTag(HtmlTextWriterTag.Table); // table of login form {

			writer.RenderBeginTag(HtmlTextWriterTag.Tr);
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "label");
			writer.RenderBeginTag(HtmlTextWriterTag.Td); // Login
			writer.Write(BXLoc.GetModuleMessage ("main", "LegendLogin"));
			writer.RenderEndTag();
			writer.RenderBeginTag(HtmlTextWriterTag.Td);
			_tbxLogin.RenderControl(writer);
			// Validators are rendered only when a validation group is set; with an empty group the
			// fields are never checked as required.
			if (!String.IsNullOrEmpty(_validationGroup)) {
				_vldrLogin.ValidationGroup = _validationGroup;
				_vldrLogin.RenderControl(writer);
			}
			writer.RenderEndTag();
			writer.RenderEndTag();

			writer.RenderBeginTag(HtmlTextWriterTag.Tr);
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "label");
			writer.RenderBeginTag(HtmlTextWriterTag.Td); // Password
			writer.Write(BXLoc.GetModuleMessage ("main", "LegendPassword"));
			writer.RenderEndTag();
			writer.RenderBeginTag(HtmlTextWriterTag.Td);
			_tbxPassword.RenderControl(writer);
			if (!String.IsNullOrEmpty(_validationGroup) ) {
				_vldrPassword.ValidationGroup = _validationGroup;
				_vldrPassword.RenderControl(writer);
			}
			writer.RenderEndTag();
			writer.RenderEndTag();

			writer.RenderEndTag(); // table of login form }
		}

		string _validationGroup = String.Empty;
		/// <summary>
		/// ValidationGroup - Возвращает или устанавливает имя группы элементов управления и компонентов проверки их вводимых данных.
		/// </summary>
		public string ValidationGroup {
			get {
				return _validationGroup;
			}
			set {
				_validationGroup = value;
			}
		}

		/// <summary>
		/// RenderEndTag - Отображение закрывающего тэга.
		/// </summary>
		/// <param name="writer">Текстовые данные в поток.</param>
		public override void RenderEndTag(HtmlTextWriter writer) {
			writer.RenderEndTag();
		}


		/// <summary>
		/// Login - Возвращает или устанавливает имя пользователя.
		/// </summary>
		[Category("Appearance"), Localizable(false), DefaultValue("")]
		public string Login {
			get {
				// Child controls may not exist yet when the page sets or reads these properties,
				// so they are created on demand.
				EnsureChildControls();
				return _tbxLogin.Text;
			}
			set {
				EnsureChildControls();
				_tbxLogin.Text = value;
			}
		}
		/// <summary>
		/// LoginChange - вызывается при получении данных формы.
		/// </summary>
		public event EventHandler LoginChange;

		/// <summary>
		/// Password Возвращает или устанавливает пароль.
		/// </summary>
		[Category("Appearance"), Localizable(false), DefaultValue("")]
		public string Password {
			get {
				EnsureChildControls();
				return _tbxPassword.Text;
			}
			set {
				EnsureChildControls();
				_tbxPassword.Text = value;
			}
		}
		/// <summary>
		/// PasswordChange - вызывается при получении данных формы.
		/// </summary>
		public event EventHandler PasswordChange;

		/// <summary>
		/// LoadPostData - Загружает данные, отправленные с помощью метода POST.
		/// </summary>
		/// <param name="postDataKey">Ключ данных , отправленных с помощью метода POST</param>
		/// <param name="postCollection">Коллекция с пары имени и значения , записанные в области Set.</param>
		/// <returns></returns>
		public bool LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection postCollection) {
		    // Post data is matched against UniqueID, which is the key the page registered this
		    // control under, also inside a naming container such as a master page's content.
		    if (String.CompareOrdinal(postDataKey, UniqueID) != 0)
				// post is not for us
			    return false;
			EnsureChildControls();

			// The child text boxes keep no view state here, so their text comes only from the
			// posted form; a missing key sets the text to null.
			_tbxLogin.Text = postCollection[_tbxLogin.UniqueID];
			_tbxPassword.Text = postCollection[_tbxPassword.UniqueID];

			// Returning true on every post makes RaisePostDataChangedEvent run on each postback,
			// so both change events fire even when the values are unchanged.
			return true;
		}

		/// <summary>
		/// RaisePostDataChangedEvent
		/// </summary>
		public void RaisePostDataChangedEvent() {
			// LoginChange is raised before PasswordChange, so a handler of the first sees the
			// password already loaded.
			if (LoginChange != null) {
				LoginChange(this, EventArgs.Empty);
			}

			if (PasswordChange != null) {
				PasswordChange(this, EventArgs.Empty);
			}

		}

	}
}
