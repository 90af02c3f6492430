/*
 * Holds the tag prefix, tag name and string attributes of one component tag and turns them back
 * into self-closing markup. Attribute values and the attached component's parameter definitions
 * are synced both ways. The first read of Parameters copies matching attributes into each
 * parameter's SelectedValue, and Render copies every parameter's SelectedValue back into the
 * attributes before writing them.
 */
using System.Text;
using Nordenex.UI;
using System.Web.UI;
using Nordenex.DataTypes;
using Nordenex.Components;
using System.Web;
using System.Web.UI.WebControls;

namespace Nordenex.Components
{
	public class BXComponentProxy : IBXChangeable
	{
		#region Constructor
		public BXComponentProxy()
		{
			Attributes = new BXParamsBag<string>();
		}
		#endregion

		#region Properties
		public string Id { get { return Attributes.Get("id", null); } }

		private BXPageProxy page;
		public BXPageProxy Page
		{
			get { return page; }
			set { page = value; }
		}

		private string prefix;
		public string TagPrefix
		{
			get { return prefix; }
			set { prefix = value; }
		}
		
		private string tagName;
		public string TagName
		{
			get { return tagName; }
			set { tagName = value; }
		}

		private string innerHtml;
		public string InnerHtml
		{
			get { return innerHtml; }
			set { innerHtml = value; }
		}

		private BXParamsBag<string> attributes;
		public BXParamsBag<string> Attributes
		{
			get { return attributes; }
			set { attributes = value; }
		}

		private IncludeComponent include;
		public IncludeComponent Include
		{
			get { return include; }
			set { include = value; }
		}
		
		
		private BXComponent instance;
		public BXComponent Instance
		{
			get { return instance; }
			set { instance = value; }
		}

		private bool isParamValueInitialized = false;
		/// <summary>
		/// Instance must be set before this is read, because it returns instance.ParamsDefinition.
		/// Seeding from attributes happens once, and only after an instance exists.
		/// </summary>
		public BXParamsBag<BXParam> Parameters
		{
			get
			{
				if (!isParamValueInitialized)
					UpdateParamValues();

				return instance.ParamsDefinition;
			}
		}

		/// <summary>
		/// Reports dirty when any parameter is dirty. With no instance, the getter returns false
		/// and the setter does nothing.
		/// </summary>
		public bool IsDirty
		{
			get {
				if( instance != null )
					foreach( BXParam param in Parameters.Values ) {
						if( param.IsDirty )
							return true;
					}

				return false;
			}
			set
			{
				if( instance != null )
					foreach( BXParam param in Parameters.Values )
						param.IsDirty = value;
			}
		}
		#endregion
		#region Methods
		internal string Render()
		{
			// This runs first so that edited parameter values, including keys missing from
			// Attributes, are the ones written out. Its first access to Parameters also seeds them
			// from the current attributes.
			UpdateAttrValues();
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("<{0}:{1} ", TagPrefix, TagName);
			foreach (string key in Attributes.Keys)
			{
				bool doEncoding = true;
				string value = Attributes[key] ?? string.Empty;
				string exprValue = string.Empty;
				string exprType = string.Empty;

				// A value that parses as a dynamic expression is rewritten to its expression text
				// and written unencoded. Any other value is HTML-attribute-encoded, so Template =
				// a<b becomes Template="a&lt;b".
				if (!string.IsNullOrEmpty(value) &&
					BXDynamicExpressionHelper.ParseExpressionText(value, false, out exprValue, out exprType))
				{
					value = BXDynamicExpressionHelper.GetExpressionText(exprValue, exprType, true);
					doEncoding = false;
				}

				// Null and empty values still produce the attribute, written as key="".
				if (string.IsNullOrEmpty(value))
					sb.AppendFormat("{0}=\"\" ", key);
				else
					sb.AppendFormat("{0}=\"{1}\" ", key,
						doEncoding ? HttpUtility.HtmlAttributeEncode(value) : value);
			}
			sb.Append("/>");
			return sb.ToString();
		}
			
		private void UpdateParamValues()
		{
			if (instance == null)
				return;

			foreach (string key in Attributes.Keys)
			{
				if (Instance.ParamsDefinition.ContainsKey(key))
					Instance.ParamsDefinition[key].SelectedValue = Attributes[key];
			}
			isParamValueInitialized = true;
		}
		
		internal void UpdateAttrValues()
		{
			foreach (string key in Parameters.Keys)
			{
				if (Attributes.ContainsKey(key))
					Attributes[key] = Parameters[key].SelectedValue;
				else
					Attributes.Add(key, Parameters[key].SelectedValue);
			}
		}
		#endregion
	}
}
