namespace App.Dialogs
{
	internal static class Picker
	{
		/// <summary>
		/// Always returns the second argument; the first is never read.
		/// </summary>
		public static string Pick(string first, string second)
		{
			return second;
		}
	}
}
