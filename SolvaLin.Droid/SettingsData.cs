namespace SolvaLin.Droid
{
	public class SettingsData
	{
		/// <summary>
		/// Name and count pair attached to a form entry's SettingsData.
		/// </summary>
		public string Name { get; set; }

		public int Count { get; set; }
	}
}
