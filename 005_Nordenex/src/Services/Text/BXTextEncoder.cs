using System.Web;

namespace Nordenex.Services.Text
{
	/// <summary>
	/// Base of the text encoders, with the standard ones: HTML encoding and none.
	/// </summary>
	public abstract class BXTextEncoder : IBXTextEncoder
	{
		private static readonly BXTextEncoder htmlTextEncoder = new HtmlEncoder();
		private static readonly BXTextEncoder emptyTextEncoder = new EmptyEncoder();

		/// <summary>
		/// Encodes values for direct output to HTML.
		/// </summary>
		public static BXTextEncoder HtmlTextEncoder
		{
			get { return htmlTextEncoder; }
		}

		/// <summary>
		/// Returns values unchanged.
		/// </summary>
		public static BXTextEncoder EmptyTextEncoder
		{
			get { return emptyTextEncoder; }
		}

		/// <summary>
		/// The encoder used when none is given: values are encoded for direct output to HTML.
		/// </summary>
		public static BXTextEncoder DefaultEncoder
		{
			get { return htmlTextEncoder; }
		}

		public abstract string Encode(string s);

		public abstract string Decode(string s);

		/// <summary>
		/// A value that already is HTML is returned as it is; plain text is encoded.
		/// </summary>
		public virtual string Encode(string s, BXTextType type)
		{
			return type == BXTextType.Html ? s : Encode(s);
		}

		private sealed class HtmlEncoder : BXTextEncoder
		{
			public override string Encode(string s)
			{
				return HttpUtility.HtmlEncode(s);
			}

			public override string Decode(string s)
			{
				return HttpUtility.HtmlDecode(s);
			}
		}

		private sealed class EmptyEncoder : BXTextEncoder
		{
			public override string Encode(string s)
			{
				return s;
			}

			public override string Decode(string s)
			{
				return s;
			}
		}
	}
}
