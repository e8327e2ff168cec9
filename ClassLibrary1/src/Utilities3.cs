/*
 * Returns the given string as is, so null passes through as null.
 */
namespace LuckiVision.Logics.Steps
{
	public static class Utilities3
	{
		public static string GetString(string input)
		{
			return input;
		}
	}
}
