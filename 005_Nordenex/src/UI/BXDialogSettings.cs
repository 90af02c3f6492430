/*
 * Holds optional dialog size and resize options and turns the ones that are set into a parameter
 * string such as min_width:300, width:500, resize:true. Each option is nullable, and an unset one
 * is left out of the output. Merge copies the settings and overrides width, height and resize from
 * profile values, leaving the original unchanged.
 */
using System;

namespace Nordenex.UI
{
	public class BXDialogSettings
	{
		private static readonly string _parameterFormat = "{0}:{1}";
		private int? _minWidth = null;
		private int? _minHeight = null;
		private int? _width = null;
		private int? _height = null;
		private bool? _resizeable = null;
        
        public BXDialogSettings()
		{
		}

		public BXDialogSettings(BXDialogSettings source)
		{
			this.Assign(source);
		}

		public BXDialogSettings(int minWidth, int minHeight, int width, int height, bool resizeable)
		{
			this._minWidth = new int?(minWidth);
			this._minHeight = new int?(minHeight);
			this._width = new int?(width);
			this._height = new int?(height);
			this._resizeable = new bool?(resizeable);
		}
        
        public int? MinWidth
		{
			get
			{
				return this._minWidth;
			}
			set
			{
				this._minWidth = value;
			}
		}

		public int? MinHeight
		{
			get
			{
				return this._minHeight;
			}
			set
			{
				this._minHeight = value;
			}
		}

		public int? Width
		{
			get
			{
				return this._width;
			}
			set
			{
				this._width = value;
			}
		}

		public int? Height
		{
			get
			{
				return this._height;
			}
			set
			{
				this._height = value;
			}
		}

		public bool? Resizeable
		{
			get
			{
				return this._resizeable;
			}
			set
			{
				this._resizeable = value;
			}
		}

		/// <summary>
		/// Copies all five values, nulls included; a null source leaves this instance as it is.
		/// </summary>
		public void Assign(BXDialogSettings source)
		{
			if (source == null)
				return;

			this._minWidth = source._minWidth;
			this._minHeight = source._minHeight;
			this._width = source._width;
			this._height = source._height;
			this._resizeable = source._resizeable;
		}

		/// <summary>
		/// Parameters come out in the order min_width, min_height, height, width, resize, joined by
		/// a comma and a space. With nothing set, the result is an empty string.
		/// </summary>
		public override string ToString()
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			this.ParameterToSringBuilder(BXDialogSettingsParameter.MinWidth, sb);
			this.ParameterToSringBuilder(BXDialogSettingsParameter.MinHeight, sb);
			this.ParameterToSringBuilder(BXDialogSettingsParameter.Height, sb);
			this.ParameterToSringBuilder(BXDialogSettingsParameter.Width, sb);
			this.ParameterToSringBuilder(BXDialogSettingsParameter.Resizeable, sb);
			return sb.ToString();
		}

		private void ParameterToSringBuilder(BXDialogSettingsParameter parameter, System.Text.StringBuilder sb)
		{
			if (sb == null)
				throw new ArgumentNullException("sb");

			string s = this.ParameterToString(parameter);
			// An unset parameter produces an empty string and adds nothing, so no stray separator
			// appears.
			if (string.IsNullOrEmpty(s))
				return;

			if (sb.Length > 0)
				sb.Append(", ");

			sb.Append(s);
		}

		public string ParameterToString(BXDialogSettingsParameter parameter)
		{
			switch (parameter)
			{
			case BXDialogSettingsParameter.MinWidth:
				if (!this._minWidth.HasValue)
					break;
				return string.Format(_parameterFormat, "min_width", this._minWidth.Value.ToString());
			case BXDialogSettingsParameter.MinHeight:
				if (!this._minHeight.HasValue)
					break;
				return string.Format(_parameterFormat, "min_height", this._minHeight.Value.ToString());
			case BXDialogSettingsParameter.Width:
				if (!this._width.HasValue)
					break;
				return string.Format(_parameterFormat, "width", this._width.Value.ToString());
			case BXDialogSettingsParameter.Height:
				if (!this._height.HasValue)
					break;
				return string.Format(_parameterFormat, "height", this._height.Value.ToString());
			case BXDialogSettingsParameter.Resizeable:
				if (!this._resizeable.HasValue)
					break;
				// Boolean.ToString gives True or False, which is lowered to true or false.
				return string.Format(_parameterFormat, "resize", this._resizeable.Value.ToString().ToLowerInvariant());

			default:
				// Reached only for a value that has no case above.
				throw new NotSupportedException(string.Format("'{0}' is not supported in this context!", Enum.GetName(typeof(BXDialogSettingsParameter), parameter)));
			}
			return string.Empty;
		}

		public BXDialogSettings Merge(Nordenex.Configuration.BXProfileValue options)
		{
			BXDialogSettings dialog = new BXDialogSettings(this);
			if (options != null)
			{
				// The three reads share one try block. If width fails to convert, height and
				// resize are not applied, while values set before the failure remain. Format and
				// overflow failures are swallowed; other exceptions from Convert pass out.
				try
				{
					if (options.ContainsKey("width"))
						dialog.Width = new int?(Convert.ToInt32(options["width"]));
					if (options.ContainsKey("height"))
						dialog.Height = new int?(Convert.ToInt32(options["height"]));
					if (options.ContainsKey("resize"))
						dialog.Resizeable = new bool?(Convert.ToBoolean(options["resize"]));
				}
				catch (FormatException)
				{
				}
				catch (OverflowException)
				{
				}
			}
			return dialog;
		}
	}
}
