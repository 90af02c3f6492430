/*
 * Eleven BBCode tag identifiers, from B to Color, as plain enum values.
 */
namespace Nordenex.CommunicationUtility
{
	public enum BBCodeLineTag
	{
		B, I, U, S, Url, Img,
		Quote, Code, Cut, List, Color
	}
}
