namespace Evraria.GstGuard.App;

/// <summary>The start-up settings newer Windows Forms generates; written out here for .NET Framework.</summary>
internal static class ApplicationConfiguration
{
    /// <summary>Visual styles on, GDI text rendering (compatible text rendering off).</summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
