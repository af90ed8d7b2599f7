namespace Evraria.GstGuard.App.Forms
{
    /// <summary>A combo box entry: a stored code and the text shown for it.</summary>
    internal sealed record Item(string Code, string Text)
    {
        /// <summary>
        /// The combo box shows ToString(), so the list shows Text while Code is what gets read
        /// back.
        /// </summary>
        public override string ToString() => Text;
    }
}
