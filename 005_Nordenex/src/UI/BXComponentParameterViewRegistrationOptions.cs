using System;
using System.Collections.Generic;

namespace Nordenex.UI
{
	/// <summary>
	/// Внутреннее использование.
	/// </summary>
	internal class BXComponentParameterViewRegistrationOptions
	{
		#region Свойства и иные члены
		/// <summary>
		/// Компонент.
		/// </summary>
		private BXComponent _component = null;
		/// <summary>
		/// Компонент.
		/// </summary>
		public BXComponent Component
		{
			get { return _component; }
			set { _component = value; }
		}
		/// <summary>
		/// Имя параметра.
		/// </summary>
		private string _parameterName = String.Empty;
		/// <summary>
		/// Имя параметра.
		/// </summary>
		public string ParameterName
		{
			get { return _parameterName; }
			set { _parameterName = value; }
		}

		/// <summary>
		/// Идентификатор представления.
		/// </summary>
		private string _viewId = String.Empty;

		/// <summary>
		/// Идентификатор представления.
		/// </summary>
		public string ViewId
		{
			get { return _viewId; }
			set { _viewId = value; }
		}

		/// <summary>
		/// Данные, общие для всех реестраторов.
		/// </summary>
		// ReSharper disable FieldCanBeMadeReadOnly.Local
		private Dictionary<string, object> _customData = null;
		// ReSharper restore FieldCanBeMadeReadOnly.Local
		/// <summary>
		/// Данные, общие для всех реестраторов.
		/// </summary>
		public IDictionary<string, object> CustomData
		{
			get
			{
				// The dictionary is created the first time it is read, so CustomData never returns
				// null.
				if (_customData == null)
					_customData = new Dictionary<string, object>();
				return _customData;
			}
		}

		/// <summary>
		/// Данные для регистратора представления.
		/// </summary>
		private BXComponentParameterViewRegistrationOptionsFlags _flags;

		public BXComponentParameterViewRegistrationOptionsFlags Flags
		{
			get { return _flags; }
			set { _flags = value; }
		}
		#endregion
	}
}
