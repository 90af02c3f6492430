using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Nordenex.Services;

namespace Nordenex.Modules
{
	/// <summary>
	/// Вид почтового события.
	/// </summary>
	/// <remarks>
	/// Класс описывает тип почтового события, который использется при отправки письма.
	/// Для каждого тотправляемого события необходимо создать свой тип и передать его при отправке.
	/// </remarks>
	public class BXMailEventType
	{
		private string _Id = string.Empty;
		private string _Name = string.Empty;
		private string _Module = string.Empty;
		private string _Description = string.Empty;
		private string customDescription;
		private string customName;
		private BXMailerEventTypeEventsCollection _Events;
		private BXMailerEventTypeParamConverter _ParamConverter;

		/// <summary>
		/// Создает экземпляр типа почтового события.
		/// </summary>
		/// <param name="id">
		/// Уникальный код типа события. Он будет использоваться в QuеьеСommand как код типа события.
		/// </param>
		public BXMailEventType(string id)
		{
			if (string.IsNullOrEmpty(id))
				throw new ArgumentNullException("id");
			_Id = id;
			_Events = new BXMailerEventTypeEventsCollection(this);
		}

		/// <summary>
		/// Отправляет письмо по команде, используя параметры команды.
		/// </summary>
		internal void ProcessCommand(BXCommand command)
		{
			// The event type Id serves as the mail template name.
			BXMailerEvent mailerEvent = new BXMailerEvent();
			mailerEvent.Template = Id;
			// An explicit non-null @site wins. Otherwise the current site is used, or an empty
			// string when there is none.
			if (command.Parameters.ContainsKey("@site") && command.Parameters["@site"] != null)
				mailerEvent.Site = command.Parameters["@site"].ToString();
			else
			{
				BXSite site = BXSite.Current;
				mailerEvent.Site = site != null ? site.Id : string.Empty;
			}

			// If the converter returns false, or there is no converter, parameters are copied as
			// strings. Keys that start with "@" are control values and are skipped, and so are
			// null values.
			if (_ParamConverter == null || !_ParamConverter.Invoke(command, mailerEvent.Parameters))
			{
				foreach (KeyValuePair<string, object> parameter in command.Parameters)
				{
					if (!parameter.Key.StartsWith("@") && parameter.Value != null)
						mailerEvent.Parameters[parameter.Key] = parameter.Value.ToString();
				}
			}

			mailerEvent.Send();
			// Add throws if this Id already has a result in this command.
			command.CommandResultDictionary.Add(Id, new BXCommandResult(BXCommandResultType.Ok));
		}

		/// <summary>
		/// Код типа события.
		/// </summary>
		public string Id
		{
			get
			{
				return _Id;
			}
		}

		/// <summary>
		/// Модуль продукта, в котором описан тип почтового события. 
		/// </summary>
		/// <remarks>
		/// При удалении модуля будут убраны все отосланные этим модулем типы. 
		/// </remarks>
		public string ModuleId
		{
			get
			{
				return _Module;
			}
			set
			{
				// Null becomes empty, so the localization lookups never get a null module or id.
				if (value == null)
					value = string.Empty;
				_Module = value;
			}
		}

		/// <summary>
		/// Идентификатор строки локализации типа события.
		/// </summary>
		public string NameLid
		{
			get
			{
				return _Name;
			}
			set
			{
				if (value == null)
					value = "";
				_Name = value;
			}
		}

		/// <summary>
		/// Идентификатор строки локализации описания типа события.
		/// </summary>
		public string DescriptionLid
		{
			get
			{
				return _Description;
			}
			set
			{
				if (value == null)
					value = "";
				_Description = value;
			}
		}

		public Collection<string> Events
		{
			get
			{
				return _Events;
			}
		}

			/// <summary>
		/// Конвертор параметров.
		/// </summary>
		public BXMailerEventTypeParamConverter ParamConverter
		{
			get
			{
				return _ParamConverter;
			}
			set
			{
				_ParamConverter = value;
			}
		}

		/// <summary>
		/// Отображаемое название.
		/// </summary>
		/// <returns>
		/// Если не было установлено строковое значение отображаемого имени, возвращает
		/// строку-локализацию из продукта-владельца.
		/// </returns>
		public string DisplayName
		{
			get
			{
				// A custom name, even an empty one, overrides the localized string. Only null
				// falls back.
				return customName ?? BXLoc.GetModuleMessage(ModuleId, NameLid);
			}
		}

		/// <summary>
		/// Отображаемое описание.
		/// </summary>
		/// <returns>
		/// Если не было установлено строковое значение отображаемого имени, возвращает
		/// строку-локализацию из продукта-владельца.
		/// </returns>
		public string DisplayDescription
		{
			get
			{
				return customDescription ?? BXLoc.GetModuleMessage(ModuleId, DescriptionLid);
			}
		}

		/// <summary>
		/// Устанавливает имя типа события в виде строки вместо локализации.
		/// </summary>
		public void SetCustomName(string text)
		{
			customName = text;
		}

		/// <summary>
		/// Устанавливает описание типа события в виде строки вместо локализации.
		/// </summary>
		public void SetCustomDescription(string text)
		{
			customDescription = text;
		}
	}

	/// <summary>
	/// Список связанный событий.
	/// </summary>
	internal class BXMailerEventTypeEventsCollection : Collection<string>
	{
		private BXMailEventType _Owner;

		internal BXMailerEventTypeEventsCollection(BXMailEventType owner)
		{
			_Owner = owner;
		}

		/// <summary>
		/// Every change keeps the manager's event-to-type hash in step with the list. The old item
		/// is unregistered after the list changes, and the new item is registered.
		/// </summary>
		protected override void SetItem(int index, string item)
		{
			string prev = this[index];
			base.SetItem(index, item);
			BXMailEventTypeManager.RemoveFromHash(prev, _Owner);
			BXMailEventTypeManager.AddToHash(item, _Owner);
		}

		protected override void InsertItem(int index, string item)
		{
			base.InsertItem(index, item);
			BXMailEventTypeManager.AddToHash(item, _Owner);
		}

		protected override void RemoveItem(int index)
		{
			string prev = this[index];
			base.RemoveItem(index);
			BXMailEventTypeManager.RemoveFromHash(prev, _Owner);
		}

		protected override void ClearItems()
		{
			// Entries are unregistered before the list is cleared, while the items can still be
			// enumerated.
			foreach (string item in this)
			{
				BXMailEventTypeManager.RemoveFromHash(item, _Owner);
			}
			base.ClearItems();
		}
	}
}
