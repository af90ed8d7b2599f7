namespace Evraria.GstGuard.App.Forms;

/// <summary>
/// FolderBrowserDialog.UseDescriptionForTitle, which .NET Framework lacks. Its folder dialog always
/// shows the Description above the folder tree, so the setting has nothing to change there.
/// </summary>
internal static class UseDescriptionForTitleShim
{
    extension(FolderBrowserDialog dialog)
    {
        public bool UseDescriptionForTitle
        {
            set { }
        }
    }
}
