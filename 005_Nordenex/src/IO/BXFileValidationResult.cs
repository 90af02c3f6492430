using System;

namespace Nordenex.IO
{
	/// <summary>
	/// Result of an uploaded file's validation; failures combine.
	/// </summary>
	[Flags]
	public enum BXFileValidationResult
	{
		Valid = 0,
		InvalidExtension = 1,
		InvalidSize = 2,
		InvalidContentType = 4,
		InvalidImage = 8,
		InvalidWidth = 16,
		InvalidHeight = 32
	}
}
