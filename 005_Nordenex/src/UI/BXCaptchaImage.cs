/*
 * Builds a captcha: a random code drawn from a character set, and a bitmap that draws it with
 * per-character warping plus dot and curve noise. Settings such as length, size, colors and noise
 * levels are plain fields. They are read when Text is first read and again each time RenderImage
 * runs. Text and the settings are serialized, but the Random used for drawing is rebuilt after
 * deserialization, so a stored captcha keeps its code but draws fresh noise.
 */
namespace Nordenex.UI
{
	using System;
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using System.Drawing.Text;
	using System.Security.Cryptography;

	/// <summary>
	/// A captcha: a random code and the picture that shows it distorted and blurred with noise.
	/// The code is made from TextChars at first use, so the appearance can be set up before.
	/// </summary>
	[Serializable]
	public class BXCaptchaImage
	{
		/// <summary>
		/// The integer values 0 to 4 of these levels are used as multipliers in the drawing code,
		/// so their order matters.
		/// </summary>
		public enum FontWarpFactor
		{
			None,
			Low,
			Medium,
			High,
			Extreme
		}

		public enum BackgroundNoiseLevel
		{
			None,
			Low,
			Medium,
			High,
			Extreme
		}

		public enum LineNoiseLevel
		{
			None,
			Low,
			Medium,
			High,
			Extreme
		}

		private string uniqueId;
		private string text;
		private DateTime renderedAt;
		private string font = "Arial";
		private Color backgroundColor = Color.White;
		private Color textColor = Color.Black;
		private string textChars = "ACDEFGHJKLNPQRTUVXYZ2346789";
		private int textLength = 5;
		private int width = 180;
		private int height = 50;
		private FontWarpFactor fontWarp = FontWarpFactor.Low;
		private BackgroundNoiseLevel backgroundNoise = BackgroundNoiseLevel.Low;
		private LineNoiseLevel lineNoise = LineNoiseLevel.None;

		[NonSerialized]
		private Random random;

		public BXCaptchaImage()
		{
			// A new Guid string gives each instance its own id.
			uniqueId = Guid.NewGuid().ToString();
		}

		#region Properties

		public string UniqueId
		{
			get { return uniqueId; }
		}

		/// <summary>
		/// When the picture was last drawn.
		/// </summary>
		public DateTime RenderedAt
		{
			get { return renderedAt; }
		}

		/// <summary>
		/// The code the picture shows.
		/// </summary>
		public string Text
		{
			get
			{
				// The code is made only once, so later changes to TextChars or TextLength do not
				// change a code that already exists.
				if (text == null)
				{
					// The bytes come from a cryptographic generator, and each one picks a
					// character by its value modulo the length of the set. With the default 27
					// characters, byte 30 gives index 3, which is 'E'.
					byte[] bytes = new byte[textLength];
					using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
						generator.GetBytes(bytes);
					char[] chars = new char[textLength];
					for (int i = 0; i < chars.Length; i++)
						chars[i] = textChars[bytes[i] % textChars.Length];
					text = new string(chars);
				}
				return text;
			}
		}

		public string Font
		{
			get { return font; }
			set { font = value; }
		}

		public Color BackgroundColor
		{
			get { return backgroundColor; }
			set { backgroundColor = value; }
		}

		public Color TextColor
		{
			get { return textColor; }
			set { textColor = value; }
		}

		public string TextChars
		{
			get { return textChars; }
			set { textChars = value; }
		}

		public int TextLength
		{
			get { return textLength; }
			set { textLength = value; }
		}

		public int Width
		{
			get { return width; }
			set { width = value; }
		}

		public int Height
		{
			get { return height; }
			set { height = value; }
		}

		public FontWarpFactor FontWarp
		{
			get { return fontWarp; }
			set { fontWarp = value; }
		}

		public BackgroundNoiseLevel BackgroundNoise
		{
			get { return backgroundNoise; }
			set { backgroundNoise = value; }
		}

		public LineNoiseLevel LineNoise
		{
			get { return lineNoise; }
			set { lineNoise = value; }
		}

		private Random Random
		{
			// Seeded from a new Guid's hash and created on first use, so it is rebuilt after
			// deserialization.
			get { return random ?? (random = new Random(Guid.NewGuid().GetHashCode())); }
		}

		#endregion

		/// <summary>
		/// Draws the code: each character in its own cell, turned and scaled at random as far as
		/// FontWarp allows, over dots of background noise and under noise lines.
		/// </summary>
		public Bitmap RenderImage()
		{
			string code = Text;
			Bitmap bitmap = new Bitmap(width, height);
			using (Graphics graphics = Graphics.FromImage(bitmap))
			{
				graphics.SmoothingMode = SmoothingMode.AntiAlias;
				graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
				graphics.Clear(backgroundColor);

				AddBackgroundNoise(graphics);

				int warp = (int)fontWarp;
				// Each character gets an equal slice of the width: 180 / 5 = 36 pixels by default.
				float cellWidth = (float)width / code.Length;
				using (SolidBrush brush = new SolidBrush(textColor))
				using (StringFormat format = new StringFormat())
				{
					format.Alignment = StringAlignment.Center;
					format.LineAlignment = StringAlignment.Center;
					for (int i = 0; i < code.Length; i++)
					{
						// Font height is 75% of the smaller of cell width and height, less up to
						// 5% for each warp step. With the defaults and Low warp this gives 36 ×
						// (0.70 to 0.75), that is 25.2 to 27 pixels.
						float size = Math.Min(cellWidth, height) * (0.75f - warp * 0.05f * (float)Random.NextDouble());
						using (Font charFont = new Font(font, Math.Max(size, 1f), FontStyle.Bold, GraphicsUnit.Pixel))
						{
							// The state is saved and restored around each character, so
							// translation, rotation and scaling do not pile up from one character
							// to the next.
							GraphicsState state = graphics.Save();
							graphics.TranslateTransform(cellWidth * i + cellWidth / 2, height / 2f);
							// Turns by up to ±10 degrees per warp step. The scale below stretches
							// one axis by up to 8% per step and shrinks the other by the same
							// amount, since the two factors sum to 2.
							graphics.RotateTransform((float)(Random.NextDouble() * 2 - 1) * warp * 10);
							float scale = 1 + (float)(Random.NextDouble() * 2 - 1) * warp * 0.08f;
							graphics.ScaleTransform(scale, 2 - scale);
							graphics.DrawString(code[i].ToString(), charFont, brush, 0, 0, format);
							graphics.Restore(state);
						}
					}
				}

				AddLineNoise(graphics);
			}
			// The caller owns the returned bitmap and must dispose it.
			renderedAt = DateTime.Now;
			return bitmap;
		}

		private void AddBackgroundNoise(Graphics graphics)
		{
			if (backgroundNoise == BackgroundNoiseLevel.None)
				return;
			// The number of dots grows with area and level: 180 × 50 × 1 / 60 = 150 dots for Low,
			// each 1 to 2 pixels across, since maxSize is 50 / 20 = 2.
			int dots = width * height * (int)backgroundNoise / 60;
			int maxSize = Math.Max(Math.Min(width, height) / 20, 1);
			using (SolidBrush brush = new SolidBrush(textColor))
				for (int i = 0; i < dots; i++)
				{
					int size = Random.Next(1, maxSize + 1);
					graphics.FillEllipse(brush, Random.Next(width), Random.Next(height), size, size);
				}
		}

		private void AddLineNoise(Graphics graphics)
		{
			if (lineNoise == LineNoiseLevel.None)
				return;
			// Draws two Bézier curves per level, each running from the left edge to the right
			// edge. The pen width is height / 30, and at least 1.
			int lines = (int)lineNoise * 2;
			using (Pen pen = new Pen(textColor, Math.Max(height / 30f, 1f)))
				for (int i = 0; i < lines; i++)
					graphics.DrawBezier(pen,
						new Point(0, Random.Next(height)),
						new Point(Random.Next(width), Random.Next(height)),
						new Point(Random.Next(width), Random.Next(height)),
						new Point(width, Random.Next(height)));
		}
	}
}
