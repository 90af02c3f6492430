using System.Web;

namespace Nordenex.Services
{
	/// <summary>
	/// Markers the visual editor reads out of the HTML it asks the server for. Each marker is an
	/// HTML comment, so it changes nothing where the HTML is shown: the response header names the
	/// kind of answer, a response parameter carries a name and a value, both URL-encoded.
	/// </summary>
	public static class BXHttpRequest
	{
		/// <summary>
		/// The marker that opens an answer of the given kind, e.g. "req.comp.preview".
		/// </summary>
		public static string CreateResponseHeader(string kind)
		{
			return string.Format("<!--BX_RESPONSE_HEADER:{0}-->", HttpUtility.UrlEncode(kind));
		}

		/// <summary>
		/// The marker that passes a parameter of the answer, e.g. "minwidth".
		/// </summary>
		public static string SetResponseParameter(string name, string value)
		{
			return string.Format("<!--BX_RESPONSE_PARAMETER:{0}={1}-->", HttpUtility.UrlEncode(name), HttpUtility.UrlEncode(value));
		}
	}
}
