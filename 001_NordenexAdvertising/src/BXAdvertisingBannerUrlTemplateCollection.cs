using Nordenex.DataLayer;

namespace Nordenex.Advertising
{
	/// <summary>
	/// Represents banner url template collection.
	/// </summary>
	public class BXAdvertisingBannerUrlTemplateCollection : BXEntityCollection<BXAdvertisingBannerUrlTemplate, BXAdvertisingBannerUrlTemplateCollection, BXAdvertisingBannerUrlTemplate.Scheme>
	{
		#region Constants
		#endregion

		#region Variables
		#endregion

		#region Properties
		#endregion

		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="BXAdvertisingBannerUrlTemplateCollection"/> class.
		/// </summary>
		public BXAdvertisingBannerUrlTemplateCollection()
		{
		}
		#endregion

		#region Methods
		#endregion
	}
}
