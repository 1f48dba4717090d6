// The job list's rows (JobManagerController, JobManagerAdapter) are the same entries under this name.
global using TableItem = SolvaLin.Droid.FormEntryDef;

namespace SolvaLin.Droid
{
	/// <summary>
	/// One row of the survey form, either a section heading or an entry inside a section.
	/// </summary>
	public class FormEntryDef
	{
		public string Heading { get; set; }

		public string FieldValue { get; set; }
		public string FieldDefinition { get; set; }
		public string FieldDescription { get; set; }

		public string Section { get; set; }
		/// <summary>
		/// Entries sharing this value form one section and must be adjacent in the list.
		/// </summary>
		public int TopLevelGroupPosition { get; set; }
		public int ChildPosition { get; set; }

		public SettingsData[] SettingsData { get; set; }
	}
}
