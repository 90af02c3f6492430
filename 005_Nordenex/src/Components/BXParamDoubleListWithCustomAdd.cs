/*
 * Describes a double-list component parameter that also carries the settings for adding a custom
 * value through a dialog: a prefix, a prompt, a default value, a text format and an add-button
 * title. The three constructors chain, and each one sets more of these settings than the one
 * before. Any setting that is not passed stays null until its property is set.
 */
namespace Nordenex.Components
{
	public class BXParamDoubleListWithCustomAdd: BXParam
	{
		private string customValuePrefix;

		/// <summary>
		/// Префикс произвольной величины - для передачи в обработку
		/// </summary>
		public string CustomValuePrefix
		{
			get { return customValuePrefix; }
			set { customValuePrefix = value; }
		}

		private string prompt;

		/// <summary>
		/// Пояснительный текст для произвольного значения
		/// </summary>
		public string Prompt
		{
			get { return prompt; }
			set { prompt = value; }
		}

		private string defaultCustomValue;

		/// <summary>
		/// Значение добавляемого путем диалога значения по умолчанию
		/// </summary>
		public string DefaultCustomValue
		{
			get { return defaultCustomValue; }
			set { defaultCustomValue = value; }
		}

		private string customValueTextFormat;

		/// <summary>
		/// Формат текста значения для добавленного полю
		/// </summary>
		public string CustomValueTextFormat
		{
			get { return customValueTextFormat; }
			set { customValueTextFormat = value; }
		}

		private string addButtonTitle;

		public string AddButtonTitle
		{
			get { return addButtonTitle; }
			set { addButtonTitle = value; }
		}
	



		/// <summary>
		/// Fixes the parameter type as DoubleList, and the last base argument is null here.
		/// </summary>
		public BXParamDoubleListWithCustomAdd(string title, string value, BXCategory category)
			: base(title, BXParamType.DoubleList, value, category, null)
		{
		}

		public BXParamDoubleListWithCustomAdd(string title, string value, BXCategory category, 
			string customValuePrefix, string prompt, string defaultCustomValue)
			: this(title, value, category)
		{
			this.CustomValuePrefix = customValuePrefix;
			this.Prompt = prompt;
			this.DefaultCustomValue = defaultCustomValue;
		}

		/// <summary>
		/// Runs the shorter constructors first, so the base parameter and the first three settings
		/// are set before the format and the button title.
		/// </summary>
		public BXParamDoubleListWithCustomAdd(string title, string value, BXCategory category, 
			string customValuePrefix, string prompt, string defaultCustomValue,
			string customValueTextFormat, string addButtonTitle)
			: this(title, value, category, customValuePrefix, prompt, defaultCustomValue)
		{
			this.CustomValueTextFormat = customValueTextFormat;
			this.AddButtonTitle = addButtonTitle;
		}
	}
}
