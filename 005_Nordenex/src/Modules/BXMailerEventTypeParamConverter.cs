using System.Collections.Specialized;

namespace Nordenex.Modules
{
	/// <summary>
	/// Fills a mail event's parameters from a command; returning false leaves the default copy of
	/// the command's parameters to be done.
	/// </summary>
	public delegate bool BXMailerEventTypeParamConverter(BXCommand command, NameValueCollection parameters);
}
