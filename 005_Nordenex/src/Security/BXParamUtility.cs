/*
 * Validates provider configuration values and method arguments, and converts IP address text to a
 * 32-bit number. The Get methods read a NameValueCollection and fall back to the default when the
 * key is absent. The Check methods throw on bad input, while ValidateParameter applies the same
 * trimming and rules but returns false instead.
 */
using System;
using System.Configuration.Provider;
using System.Collections.Specialized;
using System.Globalization;
using System.Collections;
using System.Net;

namespace Nordenex.Security
{
	internal static class BXParamUtility
	{
		/// <summary>
		/// A missing key returns defaultValue unchecked; otherwise the text must parse and lie in
		/// range. A maxValueAllowed of zero or less disables the upper bound. Example: "0" with
		/// zeroAllowed false throws "Value must be positive integer".
		/// </summary>
		internal static int GetIntValue(NameValueCollection config, string valueName, int defaultValue, bool zeroAllowed,
			int maxValueAllowed)
		{
			string text;
			int res;

			text = config[valueName];
			if (text == null)
				return defaultValue;

			// Text that does not parse gets the same message as an out-of-range value, chosen by
			// zeroAllowed.
			if (!Int32.TryParse(text, out res))
			{
				if (zeroAllowed)
					throw new ProviderException("Value must be non negative integer: " + valueName);
				else
					throw new ProviderException("Value must be positive integer: " + valueName);
			}

			if (zeroAllowed && (res < 0))
				throw new ProviderException("Value must be non negative integer: " + valueName);
			if (!zeroAllowed && (res <= 0))
				throw new ProviderException("Value must be positive integer: " + valueName);
			if (maxValueAllowed > 0 && (res > maxValueAllowed))
				throw new ProviderException("Value too big: " + valueName);

			return res;
		}

		/// <summary>
		/// As with GetIntValue, an absent key returns the default without checks, and present text
		/// must parse as true or false, in any letter case.
		/// </summary>
		internal static bool GetBooleanValue(NameValueCollection config, string valueName, bool defaultValue)
		{
			string text;
			bool res;

			text = config[valueName];
			if (text == null)
				return defaultValue;

			if (!Boolean.TryParse(text, out res))
			{
				throw new ProviderException("Value must be boolean: " + valueName);
			}

			return res;
		}

		/// <summary>
		/// Проверка строки на пустоту, запятые и дл. Возвращает результат проверки, строка с обрезанными пробелами по краям
		/// </summary>
		/// <param name="param">ref string param</param>
		/// <param name="checkForNull">bool checkForNull</param>
		/// <param name="checkIfEmpty">bool checkIfEmpty</param>
		/// <param name="checkForCommas">bool checkForCommas</param>
		/// <param name="maxSize">int maxSize</param>
		/// <returns>bool</returns>
		internal static bool ValidateParameter(ref string param, bool checkForNull, bool checkIfEmpty, bool checkForCommas, int maxSize)
		{
			// param is trimmed through ref even when the result is false, so callers see the
			// trimmed text. A null counts as valid only when checkForNull is false.
			if (param == null)
				return (!checkForNull);
			param = param.Trim();
			if ((checkIfEmpty && param.Length < 1) || (maxSize > 0 && param.Length > maxSize))
				return false;
			if (checkForCommas && param.Contains(","))
				return false;

			return true;
		}

		internal static void CheckParameter(ref string param, bool checkForNull, bool checkIfEmpty, bool checkForCommas,
			int maxSize, string paramName)
		{
			// Checks run emptiness, then length, then commas on the trimmed value, so the first
			// failure decides the exception; null throws only when checkForNull is set.
			if (param == null)
			{
				if (checkForNull)
					throw new ArgumentNullException(paramName);
				return;
			}

			param = param.Trim();
			if (checkIfEmpty && param.Length < 1)
				throw new ArgumentException("Parameter can not be empty: " + paramName, paramName);

			if (maxSize > 0 && param.Length > maxSize)
				throw new ArgumentException("Parameter too long: " + paramName, paramName);

			if (checkForCommas && param.Contains(","))
				throw new ArgumentException("Parameter can not contain comma: " + paramName, paramName);
		}

		internal static void CheckArrayParameter(ref string[] param, bool checkForNull, bool checkIfEmpty, bool checkForCommas,
			int maxSize, string paramName)
		{
			// The array itself must be non-null and non-empty regardless of checkForNull, which
			// applies only to its elements.
			if (param == null)
				throw new ArgumentNullException(paramName);

			if (param.Length < 1)
				throw new ArgumentException("Parameter array empty: " + paramName, paramName);

			Hashtable values = new Hashtable(param.Length);
			// Elements are trimmed in place before the duplicate test, so " a" and "a" collide;
			// messages name the element, for example roles[ 2 ].
			for (int i = param.Length - 1; i >= 0; i--)
			{
				CheckParameter(ref param[i], checkForNull, checkIfEmpty, checkForCommas,
					maxSize, paramName + "[ " + i.ToString(CultureInfo.InvariantCulture) + " ]");
				if (values.Contains(param[i]))
					throw new ArgumentException("Parameter duplicate array element: " + paramName, paramName);
				values.Add(param[i], param[i]);
			}
		}
		/// <summary>
		/// Перевод IP-адреса в число
		/// </summary>
		/// <param name="IPAddr">string</param>
		/// <returns>uint</returns>
		/// <remarks>Преобразует строку, содержащую адрес IP в 32-битное беззнаковое целое число.</remarks>
		internal static uint IPAddressToLong(string IPAddr)
		{
			IPAddress ip = IPAddress.Parse(IPAddr);
			if (IPAddress.IPv6Loopback.Equals(ip))
				ip = IPAddress.Loopback;

			// Переводим IP адрес в массив байтов
			byte[] buf = ip.GetAddressBytes();
			if (buf.Length == 16 && IsIPv4Mapped(buf))
				buf = new byte[] { buf[12], buf[13], buf[14], buf[15] };
			// Преобразуем его в число
			uint result = (uint)buf[0] << 24;
			result += (uint)buf[1] << 16;
			result += (uint)buf[2] << 8;
			result += (uint)buf[3];

			return result;
		}

		/// <summary>
		/// Expects at least 12 bytes; true only when bytes 0-9 are zero and bytes 10-11 are 0xFF.
		/// </summary>
		private static bool IsIPv4Mapped(byte[] buf)
		{
			for (int i = 0; i < 10; i++)
				if (buf[i] != 0)
					return false;
			return buf[10] == 0xFF && buf[11] == 0xFF;
		}
	}
}
