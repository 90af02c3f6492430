using System;
using Nordenex.DataTypes;
using Nordenex.Services.Text;

namespace Nordenex.Services
{
	/// <summary>
	/// Builds links from SEF templates.
	/// </summary>
	public static class BXSefUrlUtility
	{
		/// <summary>
		/// Replaces each "#KEY#" of the template with the value of that parameter, e.g.
		/// "#SEF_FOLDER#news/#ID#/". Parameters with a null value and the keys named in exceptions
		/// are left in place.
		/// </summary>
		public static string MakeLink(string template, BXParamsBag<object> parameters, params string[] exceptions)
		{
			if (string.IsNullOrEmpty(template))
				return string.Empty;
			if (parameters == null)
				return template;

			foreach (string key in parameters.Keys)
			{
				if (parameters[key] == null)
					continue;
				if (exceptions != null && Array.Exists(exceptions, delegate(string exception) { return string.Equals(exception, key, StringComparison.InvariantCultureIgnoreCase); }))
					continue;
				template = template.ReplaceIgnoreCase("#" + key + "#", parameters[key].ToString());
			}

			return template;
		}
	}
}
