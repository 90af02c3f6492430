namespace Nordenex.Security
{
	/// <summary>
	/// Gender of a user; stored as "M", "F" or NULL.
	/// </summary>
	public enum BXUserGender
	{
		Unknown,
		Male,
		Female
	}
}
