/*
 * Module entry point. It exposes the identifier, name and description from
 * BXCommunicationUtilityModuleConfiguration, ignores incoming commands, and provides GetMessage
 * overloads for localized strings.
 */
using System;
using Nordenex.Modules;
using Nordenex.Configuration;
using Nordenex.Services;

namespace Nordenex.CommunicationUtility {
	/// <summary>
	/// Модуль коммуникационных утилит.
	/// </summary>
	public class BXCommunicationUtilityModule : BXModule {

		// overrides -----------------------------------------------------------

		/// <summary>
		/// Возвращает идентификатор модуля.
		/// </summary>
		public override string ModuleId {
			get { return BXCommunicationUtilityModuleConfiguration.Id; }
		}

		/// <summary>
		/// Имя модуля
		/// </summary>
		public override string Name {
			get { return BXCommunicationUtilityModuleConfiguration.Name; }
		}

		/// <summary>
		/// Описание модуля
		/// </summary>
		public override string Description {
			get { return BXCommunicationUtilityModuleConfiguration.Description; }
		}

		/// <summary>
		/// Получает сообщения, посылаемые другими модулями
		/// </summary>
		public override void ReceiveMessage(BXCommand command) {
			
		}


		// static --------------------------------------------------------------

		public static string GetMessage(string key) {
			// The shorter overloads default to the module message set (null file) and no HTML
			// encoding.
			return GetMessage(null, key, false);
		}

		public static string GetMessage(string key, bool encode) {
			return GetMessage(null, key, encode);
		}

		public static string GetMessage(string file, string key) {
			return GetMessage(file, key, false);
		}

		public static string GetMessage(string file, string key, bool encode) {
			// An empty key is rejected the same way as a null one.
			if (string.IsNullOrEmpty(key))
				throw new ArgumentNullException("key");
			// Without a file, the message is looked up by module Id; with a file, the file name is
			// appended to the module Path and used as the source.
			string message = string.IsNullOrEmpty(file) ? BXLoc.GetModuleMessage(BXCommunicationUtilityModuleConfiguration.Id, key) : BXLoc.GetMessage(BXCommunicationUtilityModuleConfiguration.Path + file, key);
			// Optional HTML encoding for messages that are written into markup.
			if (encode)
				message = System.Web.HttpUtility.HtmlEncode(message);
			return message;
		}
	}
}
