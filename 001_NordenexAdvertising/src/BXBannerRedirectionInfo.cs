using System;

namespace Nordenex.Advertising
{
	/// <summary>
	/// Represents information about banner redirection.
	/// </summary>
	[Serializable]
	public sealed class BXBannerRedirectionInfo
	{
		#region Variables
		private int _bannerId;
		/// <summary>
		/// This value changes only through IncrementRedirectionCount, because no setter exists. It
		/// starts at 0 for every new instance.
		/// </summary>
		private int _redirectionCount;
		private string _code = string.Empty;
		private string _url = string.Empty;
		#endregion

		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="BXBannerRedirectionInfo"/> class.
		/// </summary>
		/// <param name="bannerId">The banner identifier.</param>
		public BXBannerRedirectionInfo(int bannerId)
		{
			this.BannerId = bannerId;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BXBannerRedirectionInfo"/> class.
		/// </summary>
		/// <param name="bannerId">The banner id.</param>
		/// <param name="code">The code.</param>
		/// <param name="url">The url.</param>
		public BXBannerRedirectionInfo(int bannerId, string code, string url)
		{
			this.BannerId = bannerId;
			// Null code or url is stored as given. The empty-string defaults apply only when the
			// single-argument constructor is used.
			this.Code = code;
			this.Url = url;
		}
		#endregion

		#region Properties
		#endregion

		#region Methods
		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets banner id.
		/// </summary>
		public int BannerId
		{
			get
			{
				return this._bannerId;
			}
			set
			{
				this._bannerId = value;
			}
		}

		/// <summary>
		/// Gets or sets code.
		/// </summary>
		public string Code
		{
			get
			{
				return this._code;
			}
			set
			{
				this._code = value;
			}
		}

		/// <summary>
		/// Gets or sets url.
		/// </summary>
		public string Url
		{
			get
			{
				return this._url;
			}
			set
			{
				this._url = value;
			}
		}

		/// <summary>
		/// Gets redirection count.
		/// </summary>
		public int RedirectionCount
		{
			get
			{
				return this._redirectionCount;
			}
		}
		#endregion
	
		#region Methods

		/// <summary>
		/// Increments redirection count.
		/// </summary>
		/// <param name="count">The count.</param>
		public void IncrementRedirectionCount(int count)
		{
			// Negative counts are rejected so the total never goes down. Zero returns early and
			// leaves the count untouched.
			if (count < 0)
			{
				throw new ArgumentOutOfRangeException("count", count, "Must be greater or equals to 0!");
			}
			if (count == 0)
			{
				return;
			}
			this._redirectionCount += count;
		}
		#endregion
	}
}
