namespace GalneTia.Setup.Models
{
    /// <summary>
    /// One Revit year as shown in the version checklist, with the add-in runtime it needs.
    /// </summary>
    public class RevitVersionInfo
    {
        public int Year { get; set; }
        public string DisplayName { get; set; }
        public string TargetRuntime { get; set; }
        public bool IsInstalled { get; set; }
        public bool IsSelected { get; set; }
        public string InstallPath { get; set; }
    }
}
