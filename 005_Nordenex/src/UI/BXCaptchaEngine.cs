/*
 * Keeps a captcha image between the request that shows it and the request that checks the answer,
 * storing it in either the ASP.NET cache or the session. Create returns an engine whose new image
 * is configured through Captcha and saved with Store, which returns the image URL carrying its id.
 * Get loads a stored image by id, and Validate compares the answer with it; whenever an image was
 * found, Validate removes it from storage whatever the outcome.
 */
namespace Nordenex.UI
{
	using System;
	using System.Web;
	using System.Drawing;
	using System.Web.UI;
	using System.Web.Caching;
	using System.Collections.Generic;
	using Nordenex;
	using Nordenex.Services;
	
	public class BXCaptchaEngine
	{
		private BXCaptchaEngineStorage storage;
		private BXCaptchaImage image;
		private BXCaptchaImage loadedImage;
		private CaptchaParameters parameters;

		private int timeoutSecondsMin = 2;
		private int timeoutSecondsMax = 90;

		/// <summary>
		/// image is always a fresh image, used by Id, Captcha and Store. loadedImage is the one
		/// found by Get and is used only by Validate and RemoveLoadedImage.
		/// </summary>
		private BXCaptchaEngine(BXCaptchaEngineStorage storage, BXCaptchaImage image)
		{
			this.storage = storage;
			this.image = new BXCaptchaImage();
			this.loadedImage = image;
		}

		private void RemoveLoadedImage()
		{
			if (loadedImage == null)
				return;

			if (storage == BXCaptchaEngineStorage.Cache)
			{
				HttpRuntime.Cache.Remove(loadedImage.UniqueId);
			}
			else
			{
				HttpContext.Current.Session.Remove(loadedImage.UniqueId);
			}

			loadedImage = null;
		}

		public string Id
		{
			get
			{
				return image.UniqueId;
			}
		}

		public CaptchaParameters Captcha
		{
			get
			{
				if (parameters == null)
				{
					parameters = new CaptchaParameters(image);
				}
				return parameters;
			}
		}

		public int MinTimeout
		{
			get
			{
				return timeoutSecondsMin;
			}
			set
			{
				// Accepts values up to 15 inclusive. Zero or a negative value turns off the
				// too-fast check in Validate.
				if (value > 15)
				{
					throw new ArgumentOutOfRangeException("CaptchaTimeout", "Timeout must be less than 15 seconds. Humans aren't that slow!");
				}
				timeoutSecondsMin = value;
			}
		}

		public int MaxTimeout
		{
			get
			{
				return timeoutSecondsMax;
			}
			set
			{
				// Zero is allowed and makes Store use a 90-second cache expiry; values from 1 to
				// 14 are rejected. Session storage ignores this value.
				if (value < 15 && value != 0)
				{
					throw new ArgumentOutOfRangeException("CaptchaTimeout", "Timeout must be greater than 15 seconds. Humans can't type that fast!");
				}
				timeoutSecondsMax = value;
			}
		}

		public string Validate(string input)
		{
			if (loadedImage == null)
				return string.Format(BXLoc.GetModuleMessage("main", "Captcha.Expiried"), MaxTimeout);

			if (MinTimeout > 0)
			{
				// For example, with MinTimeout 2, an image rendered at 10:00:00 and answered at
				// 10:00:01 is rejected and discarded.
				if (loadedImage.RenderedAt.AddSeconds(MinTimeout) > DateTime.Now)
				{
					RemoveLoadedImage();
					return string.Format(BXLoc.GetModuleMessage("main", "Captcha.QuickStart"), MinTimeout);
				}
			}

			// The comparison ignores case, so "ab3k" matches "AB3K".
			if (!String.Equals(input, loadedImage.Text, StringComparison.InvariantCultureIgnoreCase))
			{
				this.RemoveLoadedImage();
				return BXLoc.GetModuleMessage("main", "Captcha.WrongCode");
			}

			this.RemoveLoadedImage();
			return null;
		}

		public string Store()
		{
			// Drops any image loaded through Get before the new one is stored.
			RemoveLoadedImage();

			if (storage == BXCaptchaEngineStorage.Cache)
			{
				// Absolute expiry after MaxTimeout seconds, with NotRemovable priority so memory
				// pressure does not evict the image early.
				HttpRuntime.Cache.Add(this.Id, this.image, null, DateTime.Now.AddSeconds(Convert.ToDouble((MaxTimeout == 0 ? 90 : MaxTimeout))), TimeSpan.Zero, CacheItemPriority.NotRemovable, null);
			}
			else
			{
				HttpContext.Current.Session.Add(this.Id, this.image);
			}

			// The "&s=" parameter is added only for session storage.
			return VirtualPathUtility.ToAbsolute("~/CaptchaImage.aspx") + "?guid=" + Id + (storage == BXCaptchaEngineStorage.Session ? "&s=" : null);
		}


		public static BXCaptchaEngine Create(BXCaptchaEngineStorage storage)
		{
			return new BXCaptchaEngine(storage, null);
		}

		public static BXCaptchaEngine Get(BXCaptchaEngineStorage storage, string id)
		{
			BXCaptchaImage image = null;

			if (!string.IsNullOrEmpty(id))
			{
				if (storage == BXCaptchaEngineStorage.Cache)
				{
					image = (BXCaptchaImage) HttpRuntime.Cache[id];
				}
				else
				{
					image = (BXCaptchaImage) HttpContext.Current.Session[id];
				}
			}
			return new BXCaptchaEngine(storage, image);
		}

		/// <summary>
		/// Every property reads or writes the wrapped image directly, so changes apply to the image
		/// that Store saves.
		/// </summary>
		public class CaptchaParameters
		{
			private BXCaptchaImage captcha;

			internal CaptchaParameters(BXCaptchaImage image)
			{
				captcha = image;
			}

			public string Font
			{
				get
				{
					return captcha.Font;
				}
				set
				{
					captcha.Font = value;
				}
			}

			public Color BackgroundColor
			{
				get
				{
					return captcha.BackgroundColor;
				}
				set
				{
					captcha.BackgroundColor = value;
				}
			}

			public Color TextColor
			{
				get
				{
					return captcha.TextColor;
				}
				set
				{
					captcha.TextColor = value;
				}
			}

			public string Chars
			{
				get
				{
					return captcha.TextChars;
				}
				set
				{
					captcha.TextChars = value;
				}
			}

			public int Length
			{
				get
				{
					return captcha.TextLength;
				}
				set
				{
					captcha.TextLength = value;
				}
			}

			public int Height
			{
				get
				{
					return captcha.Height;
				}
				set
				{
					captcha.Height = value;
				}
			}

			public int Width
			{
				get
				{
					return captcha.Width;
				}
				set
				{
					captcha.Width = value;
				}
			}

			public BXCaptchaImage.FontWarpFactor FontWarping
			{
				get
				{
					return captcha.FontWarp;
				}
				set
				{
					captcha.FontWarp = value;
				}
			}

			public BXCaptchaImage.BackgroundNoiseLevel BackgroundNoise
			{
				get
				{
					return captcha.BackgroundNoise;
				}
				set
				{
					captcha.BackgroundNoise = value;
				}
			}

			public BXCaptchaImage.LineNoiseLevel LineNoise
			{
				get
				{
					return captcha.LineNoise;
				}
				set
				{
					captcha.LineNoise = value;
				}
			}
		}
	}
}
