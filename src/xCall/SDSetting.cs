namespace xCall
{
	/// <summary>
	/// A short-dial button: its label and the number it dials (Settings.Buttons).
	/// </summary>
	public class SDSetting
	{
		public string Name { get; set; } = "";
		public string Number { get; set; } = "";
	}
}
