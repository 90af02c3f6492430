/*
 * Runs a page as a dialog when the request's query string carries the "dialog" parameter, and maps
 * the dialog buttons to the Save, Cancel, Yes, No and Continue events. The button-related
 * overrides answer from these events and then defer to the base adapter, and only the Save/Cancel,
 * Yes/No and Continue layouts are accepted. Redirect sends a client-side redirect page in dialog
 * mode and a normal HTTP redirect otherwise. The obsolete static members only forward to
 * BXPageAsDialogHelper.
 */
using System;
using System.Web;
using System.Web.Hosting;

namespace Nordenex.UI
{
	public class BXPageAsDialogBehaviour : BXPageAsDialogBaseAdapter
	{
		public BXPageAsDialogBehaviour ()
		{
			// Save/Cancel is one of the three layouts that IsButtonSetLayoutSupported accepts.
			this.ButtonSet.Layout = BXPageAsDialogButtonSetLayout.SaveCancel;
		}

		public event EventHandler Save;
		public event EventHandler Cancel;
		public event EventHandler Yes;
		public event EventHandler No;
		public event EventHandler Continue;

		//
		// Static members and identities
		//
		#region -- static identities
		public static string QueryStringParameterName { get { return "dialog"; }}
		#endregion

		//
		// Static members and helpers
		//
		#region -- static methods
		public static bool IsEnabled
		{
			get
			{
				HttpRequest request = HttpContext.Current.Request;
				if( request == null )
					throw new InvalidOperationException("Request is not found!");

				// Only the parameter's presence matters. "?dialog=" still counts because its value
				// is an empty string, not null.
				return request.QueryString[BXPageAsDialogBehaviour.QueryStringParameterName] != null;
			}
		}

		public override bool Enabled
		{
			// A value assigned through the setter takes precedence. Until one is assigned, every
			// read checks the current request again.
			get { return mEnabled.HasValue ? mEnabled.Value : BXPageAsDialogBehaviour.IsEnabled; }
			set {  mEnabled = value; }
		}
			
		[Obsolete("Please use  BXPageAsDialogHelper.ClientScriptCloseDialog...")]
		public static string ClientScriptCloseDialog
		{
			get{ return BXPageAsDialogHelper.ClientScriptCloseDialog; }
		}

		[Obsolete("Please use  BXPageAsDialogHelper.GetClientCloseDialogDocumentStub()...")]
		public static string ClientCloseDialogDocumentStub
		{
			get { return BXPageAsDialogHelper.GetClientCloseDialogDocumentStub(null); }
		}

		[ Obsolete( "Please use  BXPageAsDialogHelper.GetClientCloseDialogDocumentStub()...")]
		public static string GetClientCloseDialogDocumentStub( BXDialogGoodbyeWindow goodbye)
		{
			return BXPageAsDialogHelper.GetClientCloseDialogDocumentStub( goodbye );
		}

		public static void Redirect( string url )
		{
			// The response ends in both branches, so code after a call to Redirect does not run.
			if( IsEnabled )
			{
				// In dialog mode the reply is a 200 HTML stub that performs the redirect on the
				// client, because a plain HTTP redirect would load the new URL inside the dialog.
				HttpContext.Current.Response.StatusCode = 200;
				HttpContext.Current.Response.ContentType = "text/html";
				HttpContext.Current.Response.Write( BXPageAsDialogHelper.GetClientRedirectDocumentStub( url ) );
				HttpContext.Current.Response.End();
			}
			else
			{
				HttpContext.Current.Response.Redirect( url ); 
			}
		}

		[ Obsolete( "Please use BXPageAsDialogHelper.GetClientRedirectDocumentStub()..." )]
		public static string GetClientRedirectDocumentStub( string url )
		{
			return BXPageAsDialogHelper.GetClientRedirectDocumentStub( url );
		}

		[ Obsolete( "Please use BXPageAsDialogHelper.GetClientRedirectDocumentStub()..." )]
		public static string GetClientRedirectDocumentStub( string url, BXDialogGoodbyeWindow goodbye )
		{
			return BXPageAsDialogHelper.GetClientRedirectDocumentStub( url, goodbye );
		}


		[ Obsolete("Please use BXPageAsDialogHelper.GetClientSuppressShowDocumentStub()....") ]
		public static string GetClientSuppressShowDocumentStub( BXDialogGoodbyeWindow goodbye) 
		{
			return BXPageAsDialogHelper.GetClientSuppressShowDocumentStub( goodbye );
		}

		#endregion

		public void CloseDialog()
		{
			// The cast requires the hosting page to be a BXPage. A page of any other type throws
			// InvalidCastException before the null check runs.
			BXPage page = (BXPage)this.Page;
			if (page == null)
			{
				throw new InvalidOperationException("Could not find page!");
			}
			System.Web.UI.ClientScriptManager css = page.ClientScript;
			if (css == null)
			{
				throw new InvalidOperationException("Could not find client script manager!");
			}
			// The script is registered under the key "CloseDialog", so repeated calls in one
			// request add it only once. On the client it waits 3000 ms and calls
			// jsPopup.CloseDialog only if jsPopup exists.
			css.RegisterStartupScript(this.GetType(), "CloseDialog", "window.setTimeout(function(){if(typeof(window['jsPopup'])!='undefined') jsPopup.CloseDialog();}, 3000);", true);
		}

		/// <summary>
		/// Raises the event matching the button and then always calls the base implementation. Any
		/// entry outside the five known values throws before the base call.
		/// </summary>
		protected override void RaiseButtonClickEvent(BXPageAsDialogButtonEntry buttonEntry)
		{
			switch (buttonEntry) 
			{
			case BXPageAsDialogButtonEntry.Save: 
				if (Save != null)
				{
					Save(this, EventArgs.Empty);
				}
				break;
			case BXPageAsDialogButtonEntry.Cancel:
				if (Cancel != null)
				{
					Cancel(this, EventArgs.Empty);
				}
				break;
			case BXPageAsDialogButtonEntry.Yes:
				if (this.Yes != null)
				{
					Yes(this, EventArgs.Empty);
				}
				break;
			case BXPageAsDialogButtonEntry.No:
				if (this.No != null)
				{
					No(this, EventArgs.Empty);
				}
				break;
			case BXPageAsDialogButtonEntry.Continue:
				if (this.Continue != null)
				{
					Continue(this, EventArgs.Empty);
				}
				break;
			default:
				throw new InvalidOperationException(string.Format("'{0}' is unknown value of '{1}' in current context!", Enum.GetName(typeof(BXPageAsDialogButtonEntry), buttonEntry),  typeof (BXPageAsDialogButtonEntry).ToString()));
			}
			base.RaiseButtonClickEvent(buttonEntry);
		}


	
		public static string GetButtonId(BXPageAsDialogButtonEntry buttonEntry)
		{
			return BXPageAsDialogButtonSet.GetButtonId(buttonEntry);
		}

		#region -- obsolete

		[ Obsolete( "Please use ButtonSet.IsButtonVisible(BXPageAsDialogBehaviourButtonEntry.Save) and ButtonSet.SetButtonVisible(BXPageAsDialogBehaviourButtonEntry.Save)", false ) ]
		public bool EnableSaveButton
		{
			get
			{
				return this.ButtonSet.IsButtonVisible(BXPageAsDialogButtonEntry.Save);
			}
			set
			{
				this.ButtonSet.SetButtonVisible(BXPageAsDialogButtonEntry.Save, value);
			}
		}

		[ Obsolete( "Please use ButtonSet.IsButtonVisible(BXPageAsDialogBehaviourButtonEntry.Cancel) and ButtonSet.SetButtonVisible(BXPageAsDialogBehaviourButtonEntry.Cancel)", false ) ]
		public bool EnableCancelButton
		{
			get
			{
				return this.ButtonSet.IsButtonVisible(BXPageAsDialogButtonEntry.Cancel);
			}
			set
			{
				this.ButtonSet.SetButtonVisible(BXPageAsDialogButtonEntry.Cancel, value);
			}
		}

		#endregion


		/// <summary>
		/// Returns true when this class has a subscriber for the button's event or the base reports
		/// a handler. Unknown entries throw NotSupportedException here but
		/// InvalidOperationException in RaiseButtonClickEvent.
		/// </summary>
		protected override bool IsButtonClickHandlerDefined(BXPageAsDialogButtonEntry buttonEntry)
		{
			EventHandler handler = null;

			switch( buttonEntry )
			{
				case BXPageAsDialogButtonEntry.Save:
					handler = Save;
					break;
				case BXPageAsDialogButtonEntry.Cancel:
					handler = Cancel;
					break;
				case BXPageAsDialogButtonEntry.Yes:
					handler = Yes;
					break;
				case BXPageAsDialogButtonEntry.No:
					handler = No;
					break;
				case BXPageAsDialogButtonEntry.Continue:
					handler = Continue;
					break;
				default:
					throw new NotSupportedException( string.Format( "Value '{0}' of '{1}' is unknown in current context!", Enum.GetName( typeof ( BXPageAsDialogButtonEntry ), buttonEntry ), typeof ( BXPageAsDialogButtonEntry ).ToString()));
			}

			return handler != null || base.IsButtonClickHandlerDefined( buttonEntry );
		}
		/// <summary>
		/// Any other layout, even one the enum defines, is reported as unsupported.
		/// </summary>
		protected override bool IsButtonSetLayoutSupported( BXPageAsDialogButtonSetLayout layout )
		{
			return
				layout == BXPageAsDialogButtonSetLayout.SaveCancel
				|| layout == BXPageAsDialogButtonSetLayout.YesNo
				|| layout == BXPageAsDialogButtonSetLayout.Continue;
		}

	}
}
