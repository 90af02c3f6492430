using System;
using System.Net;
using System.Net.Cache;
using System.Web;
using System.Text;
using System.Collections.Generic;

namespace SiteUpdater
{
	/// <summary>
	/// Summary description for UpdaterRequest.
	/// </summary>
	public class BXUpdaterRequest
	{
		private WebProxy proxy;

		public BXUpdaterRequest(BXUpdaterConfig config)
		{
			this.proxy = null;

			// proxy
			if (config.UseProxy)
			{
				this.proxy = new WebProxy();
				// ProxyAddress must be an absolute URI, or this constructor throws.
				Uri address = new Uri(config.ProxyAddress);
				this.proxy.Address = address;
				this.proxy.Credentials = new NetworkCredential(config.ProxyUsername, config.ProxyPassword);
			}
		}

		/// <summary>
		/// Each pair is written with a leading "&amp;", so "a=1, b=2" becomes "&amp;a=1&amp;b=2".
		/// </summary>
		private string GetRequestData(Dictionary<string, string> parameters)
		{
			StringBuilder sb = new StringBuilder();

			if (parameters != null && parameters.Count > 0)
			{
				foreach (KeyValuePair<string, string> item in parameters)
					sb.AppendFormat("&{0}={1}", HttpUtility.UrlEncode(item.Key), HttpUtility.UrlEncode(item.Value));
			}

			return sb.ToString();
		}

		public HttpWebResponse Request(string url, string lang, Dictionary<string, string> parameters)
		{
			try
			{
				// This is creating the Http WebRequest
				HttpWebRequest request;
				request = (HttpWebRequest)WebRequest.Create(url);

				// Create cache policy
				RequestCachePolicy policy = new RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
				request.CachePolicy = policy;

				// Set the Method property to 'POST' to post data to the URI
				request.Method = "POST";

				// Set the content type
				request.ContentType = "application/x-www-form-urlencoded";

				// proxy
				if (this.proxy != null)
					request.Proxy = proxy;

				// get data
				BXSiteUpdater.GetUpdater().Log.AddMessage(url);
				BXSiteUpdater.GetUpdater().Log.AddMessage(GetRequestData(parameters));

				// Create POST data and convert it to a byte array - this is a replacement for POST-data
				ASCIIEncoding encoding = new ASCIIEncoding();
				// ASCII is enough here because URL-encoded output contains only ASCII characters.
				byte[] bytes = encoding.GetBytes(GetRequestData(parameters));

				// Set the content length property
				request.ContentLength = bytes.Length;

				// Get the request stream and write the post data
				System.IO.Stream outStream = request.GetRequestStream();
				outStream.Write(bytes, 0, bytes.Length);
				outStream.Close();

				// Get the response from the server (this will post the data and return an Xml document)
				HttpWebResponse response = (HttpWebResponse)request.GetResponse();

				// GetResponse already throws WebException for error statuses. This check also
				// rejects other non-200 success codes. The caller owns the returned response and
				// must close it.
				if (response.StatusCode != HttpStatusCode.OK)
					throw new Exception(String.Format("Status {0} returned from the server", response.StatusCode.ToString()));

				return response;
			}
			// Handle a Web request exception. 
			catch
			{
				throw;
			}
		}
	}
}
