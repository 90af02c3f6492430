using System.Drawing;
using System.Drawing.Imaging;
using System.Web;
using System.Web.SessionState;

namespace Nordenex.UI
{
	/// <summary>
	/// Serves a captcha image as JPEG, looked up by the guid query value in the application cache
	/// or, when "s" is present, in session state.
	/// </summary>
	public class CaptchaImageHandler : IHttpHandler, IRequiresSessionState
	{
		#region Constructors
		#endregion

		#region IHttpHandler

		public void ProcessRequest(HttpContext context)
		{
			string guid = context.Request.QueryString["guid"];

			BXCaptchaImage ci = null;

			if (!string.IsNullOrEmpty(guid))
			{
				if (context.Request.QueryString["s"] == null)
				{
					// Without "s" the image comes from the shared runtime cache; the session is
					// used when "s" is present, even empty as BXCaptchaEngine writes it.
					ci = (BXCaptchaImage)HttpRuntime.Cache[guid];
				}
				else
				{
					ci = (BXCaptchaImage)HttpContext.Current.Session[guid];
				}
			}

			// A missing guid, an expired entry or a wrong store all end as a 404.
			if (ci == null)
			{
				context.Response.StatusCode = 404;
				context.Response.End();
				return;
			}

			context.Response.ContentType = "image/jpeg";
			context.Response.StatusCode = 200;

			using (Bitmap bmp = ci.RenderImage())
			{
				bmp.Save(context.Response.OutputStream, ImageFormat.Jpeg);
			}

			context.Response.End();
		}

		public bool IsReusable
		{
			get
			{
				// The handler holds no per-request state, so one instance may serve many requests.
				return true;
			}
		}
		#endregion
	}
}
