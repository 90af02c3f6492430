/*
 * Minimal component template that only records the app-relative virtual path it is given.
 */
namespace Nordenex.UI
{
	internal sealed class BXComponentDummyTemplate : BXComponentTemplate
	{
		public BXComponentDummyTemplate(string virtualPath)
		{
			this.AppRelativeVirtualPath = virtualPath;
		}
	}
}
