/*
 * Answers user-lookup requests. It reads the "query" query-string value and searches users whose
 * user name, id, display name, first or last name match it with a Like filter. Results are ordered
 * by last name and capped at twenty. The response is a script array wrapped in parentheses. An
 * empty query answers "(false)", no matches answer "()", and any exception turns the status into
 * 500. IRequiresSessionState makes session state available to the request. The handler keeps the
 * current context in a field for the helper properties below.
 */
using System;
using System.Web;
using System.Web.SessionState;

using Nordenex.Main;
using Nordenex.DataLayer;
using Nordenex.Security;
using Nordenex.Services.Js;
using Nordenex.Services;

namespace Nordenex.UI
{
	public class BXUserListHandler : IHttpHandler, IRequiresSessionState
	{
		/// <summary>
		/// Applied as the page size of a paging window starting at 0, so at most 20 users are
		/// returned.
		/// </summary>
		const int maxRowsReturned = 20;
		const string virtualLocalePath = "/Main";
		const string sessionIncorrectMessageId = "BXUserListHandler.SessionIsIncorrect";

		private HttpContext mContext;

		/// <summary>
		/// Throws until ProcessRequest has stored the context; Request and Response both go through
		/// this property.
		/// </summary>
		private HttpContext Context
		{
			get
			{
				if ( mContext == null )
					throw new InvalidOperationException( "Could not find context!" );
				return mContext;
			}
			set { mContext = value; }
		}
		private HttpRequest Request
		{
			get
			{
				HttpRequest request = Context.Request;
				if ( request == null )
					throw new InvalidOperationException( "Could not find request!" );

				return request;
			}
		}

		private HttpResponse Response
		{
			get
			{
				HttpResponse response = Context.Response;
				if ( response == null )
					throw new InvalidOperationException( "Could not find response!" );

				return response;
			}
		}

		private string Query
		{
			get { return this.Request.QueryString["query"]; }
		}

		public string SessionIsIncorrectMessage
		{
			get
			{
				BXMain.GetModuleMessage( sessionIncorrectMessageId );

				// The doubled braces escape literal braces in string.Format, e.g. [{
				// 'name':'text','id':'0' }].
				return string.Format( "[{{ 'name':'{0}','id':'0' }}]", BXMain.GetModuleMessage( sessionIncorrectMessageId ) );
			}
		}

		private void SetResponseStatus( int aCode, string aDescription )
		{
			HttpResponse response = this.Response;
			response.StatusCode = aCode;
			response.StatusDescription = aDescription;
		}

		private void SetResponseNoChache()
		{
			HttpResponse response = this.Response;
			response.Expires = 0;
			response.Cache.SetNoStore();
			response.AppendHeader( "Pragma", "no-cache" );
		}

		public void ProcessRequest(HttpContext context)
		{
            this.Context = context;

            try
            {
                // The status is set to 200 first; the catch block overwrites it with 500.
                SetResponseStatus(200, "OK");
                // A null or empty query returns "(false)" without touching the database.
                if ((Query == null) || (Query == ""))
                {
                    Response.Write("(false)");
                    return;
                }

                string result = String.Empty;

                // One OR group over five fields, each compared with Like against the same raw
                // query text.
                BXFilter filter = new BXFilter(
                    new BXFilterOr
                    (
                        new BXFilterItem(BXUser.Fields.UserName, BXSqlFilterOperators.Like, Query),
                        new BXFilterItem(BXUser.Fields.UserId, BXSqlFilterOperators.Like, Query),
                        new BXFilterItem(BXUser.Fields.DisplayName, BXSqlFilterOperators.Like, Query),
                        new BXFilterItem(BXUser.Fields.FirstName, BXSqlFilterOperators.Like, Query),
                        new BXFilterItem(BXUser.Fields.LastName, BXSqlFilterOperators.Like, Query)
                    )
                );

                BXOrderBy order = new BXOrderBy(new BXOrderByPair(BXUser.Fields.LastName, BXOrderByDirection.Asc));

                // Only five columns are loaded; DisplayName takes part in the filter but is
                // neither selected nor output.
                BXUserCollection users = BXUser.GetList(
                    filter,
                    order,
                    new BXSelect(
                        BXUser.Fields.UserName,
                        BXUser.Fields.UserId,
                        BXUser.Fields.LastName,
                        BXUser.Fields.FirstName,
                        BXUser.Fields.ProviderName
                    ),
                    new BXQueryParams(new BXPagingOptions(0, maxRowsReturned))
                );

                // With no users, result stays empty and the body becomes "()".
                if (users.Count > 0)
                {

                    result = BXJSUtility.BuildJSArray(
                          users.ConvertAll(
                            delegate(BXUser input)
                            {
                                var dict = new System.Collections.Generic.Dictionary<string, object>();
                                string uname = string.IsNullOrEmpty(input.FirstName) ? string.Empty : input.FirstName.Trim();
                                // Examples with UserName "alee": First "Ann", Last "Lee" gives
                                // "Ann  Lee (alee)"; no first name gives " Lee (alee)"; neither
                                // gives " (alee)".
                                string uLasName = string.IsNullOrEmpty(input.LastName) ? string.Empty : (uname == string.Empty) ? input.LastName.Trim() + " " : " " + input.LastName.Trim() + " ";

                                dict.Add("name", uname + " " + uLasName + "(" + input.UserName + ")");
                                // The id is added as the UserId value itself, not converted to a
                                // string here.
                                dict.Add("id", input.UserId);
                                return dict;
                            }
                         )
                   );
                }

                // The array is written between parentheses, e.g. "([...])", matching the "(false)"
                // form used for an empty query.
                Response.Write("(");
                Response.Write(result);
                Response.Write(")");
            }
            catch (Exception)
            {
                // The query runs before any write, so a failure there leaves an empty body with
                // status 500.
                SetResponseStatus(500, "Internal Server Error");
            }
        }

		public bool IsReusable
		{
			// False, so each request gets its own instance and the context field is never shared.
			get { return false; }
		}
	}
}
