/*
 * Defines an empty class and a static helper that passes its input to Utilities3.GetString and
 * returns that result.
 */
namespace ClassLibrary1
{
	public class EmptyHolder
	{
		public EmptyHolder() { }
	}

	public static class Utilities2
	{
		public static string GetString(string input)
		{
			return LuckiVision.Logics.Steps.Utilities3.GetString(input);
		}

	}
}
