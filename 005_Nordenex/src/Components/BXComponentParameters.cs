using System;
using System.Collections.Generic;
using System.Web;
using Nordenex.DataTypes;
using Nordenex.Services;
using Nordenex.Services.Text;

namespace Nordenex.Components
{
	/// <summary>
	/// Params' bag (dictionary with string keys and values).
	/// </summary>
	public class BXComponentParameters : BXParamsBag<string>, IDictionary<string, string>
	{
		/// <summary>
		/// Subscribers are added and removed under _parameterChangedEventLock; raising reads the
		/// delegate once into a local so a concurrent remove cannot null it between the check and
		/// the call.
		/// </summary>
		private event EventHandler<BXComponentParameterChangedEventArgs> _parameterChanged;

		private readonly object _parameterChangedEventLock = new object();

		private void OnParameterChanged(BXComponentParameterChangedEventArgs e)
		{
			EventHandler<BXComponentParameterChangedEventArgs> handler = _parameterChanged;
			if (handler != null) handler(this, e);
		}

		private void NotifyParameterChanged(string key)
		{
			this.OnParameterChanged(new BXComponentParameterChangedEventArgs(key));
		}

		#region new methods

		/// <summary>
		/// Gets list parameter by its name. Value is split with delimiter.
		/// </summary>
		/// <param name="parameterName">Parameter name.</param>
		/// <returns>List parameter by its name.</returns>
		public List<string> GetListString(string parameterName)
		{
			return GetListString(parameterName, null) ?? new List<string>();
		}


		/// <summary>
		///  Gets list parameter by its name. Value is split with delimiter.
		/// </summary>
		/// <param name="parameterName">Parameter name.</param>
		/// <param name="defaultValue">Default 'list' value.</param>
		/// <returns>List parameter by its name.</returns>
		public List<string> GetListString(string parameterName, List<string> defaultValue)
		{
			try
			{
				// An empty or missing value returns defaultValue, not an empty list; the overloads
				// without a default turn that null into an empty list.
				string value = Get(parameterName, string.Empty);
				if (string.IsNullOrEmpty(value))
					return defaultValue;

				return BXStringUtility.CsvToList(value);
			}
			catch { }
			return defaultValue;
		}

		/// <summary>
		/// Gets list parameter by its name. Value is split with delimiter.
		/// </summary>
		/// <param name="parameterName">Parameter name.</param>
		/// <returns>List parameter by its name.</returns>
		public List<int> GetListInt(string parameterName)
		{
			return GetListInt(parameterName, null) ?? new List<int>();
		}


		/// <summary>
		///  Gets list parameter by its name. Value is split with delimiter.
		/// </summary>
		/// <param name="parameterName">Parameter name.</param>
		/// <param name="defaultValue">Default 'list' value.</param>
		/// <returns>List parameter by its name.</returns>
		public List<int> GetListInt(string parameterName, List<int> defaultValue)
		{
			// Items that are not integers are skipped, so "1,x,3" yields [1, 3] and an all-invalid
			// value yields an empty list, not the default.
			var values = this.GetListString(parameterName, null);
			if (values == null)
				return defaultValue;
			// we can't use List.ConvertAll since it has no TryParse version
			List<int> retVal = new List<int>();
			for (int i = 0; i < values.Count; i++)
			{
				int val;
				if (int.TryParse(values[i], out val))
					retVal.Add(val);
			}
			return retVal;
		}
		#endregion new methods

		#region calling list overloads
		/// <summary>
		/// Gets list parameter by its name. Value is split with delimiter.
		/// </summary>
		/// <param name="parameterName">Parameter name.</param>
		/// <returns>List parameter by its name.</returns>
		[Obsolete("use GetListString method instead")]
		public List<object> GetList(string parameterName)
		{
			return GetList(parameterName, null) ?? new List<object>();
		}

		/// <summary>
		///  Gets list parameter by its name. Value is split with delimiter.
		/// </summary>
		/// <param name="parameterName">Parameter name.</param>
		/// <param name="defaultValue">Default 'list' value.</param>
		/// <returns>List parameter by its name.</returns>
		[Obsolete("use GetListString method instead")]
		public List<object> GetList(string parameterName, List<object> defaultValue)
		{
			List<string> values = this.GetListString(parameterName, null);
			return values == null ? defaultValue : new List<object>(values);
		}
		#endregion calling list overloads

		/// <summary>
		/// Converts parameter to typed enum.
		/// </summary>
		/// <typeparam name="TEnum">Enum to convert. <typeparamref name="TEnum"/> must be enum type.</typeparam>
		/// <param name="parameterName">Parameter name.</param>
		/// <param name="defaultValue">Default value.</param>
		/// <returns>Parameter enum value.</returns>
		public TEnum GetEnum<TEnum>(string parameterName, TEnum defaultValue)
		{
			try
			{
				// Parsing ignores case. A missing, empty or unknown value, or a TEnum that is not
				// an enum, falls back to defaultValue.
				return (TEnum)Enum.Parse(typeof(TEnum), this.GetString(parameterName), true);
			}
			catch { }
			return defaultValue;
		}

		/// <summary>
		/// Converts parameter to typed enum.
		/// </summary>
		/// <typeparam name="TEnum">Enum to convert. <typeparamref name="TEnum"/> must be enum type.</typeparam>
		/// <param name="parameterName">Parameter name.</param>
		/// <returns>Parameter enum value.</returns>
		public TEnum GetEnum<TEnum>(string parameterName)
		{
			return GetEnum(parameterName, default(TEnum));
		}

		#region IDictionary<string,string> Members

		internal event EventHandler<BXComponentParameterChangedEventArgs> ParameterChanged
		{
			add
			{
				lock (this._parameterChangedEventLock)
				{
					this._parameterChanged += value;
				};
			}
			remove
			{
				lock (this._parameterChangedEventLock)
				{
					this._parameterChanged -= value;
				};
			}
		}

		/// <summary>
		/// Gets or sets the element with the specified key.
		/// </summary>
		/// <value></value>
		public new string this[string key]
		{
			get { return base[key]; }
			set
			{
				// The event fires only when a key is new or its value actually changes (ordinal
				// string comparison); setting an equal value raises nothing.
				if (!this.ContainsKey(key) || !string.Equals(base[key], value))
				{
					base[key] = value;
					this.NotifyParameterChanged(key);
				}
			}
		}

		/// <summary>
		/// This explicit interface Add bypasses the indexer, so adding through IDictionary raises
		/// no change event.
		/// </summary>
		void IDictionary<string, string>.Add(string key, string value)
		{
			base.Add(key, value);
		}
		#endregion
	}

	#region event args
	internal class BXComponentParameterChangedEventArgs : EventArgs
	{
		private readonly string _parameterKey = string.Empty;

		public string ParameterKey
		{
			get { return this._parameterKey; }
		}

		public BXComponentParameterChangedEventArgs(string parameterKey)
		{
			this._parameterKey = parameterKey;
		}
	}
	#endregion
}
