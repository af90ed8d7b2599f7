using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Evraria.GstGuard.App.Forms;

/// <summary>
/// TextBox.PlaceholderText, which .NET Framework lacks: the text is kept per box and, on Windows,
/// shown as the box's cue banner while it is empty. Mono has no cue banner, so there it is only kept.
/// </summary>
internal static class PlaceholderTextShim
{
    private const int SetCueBanner = 0x1501;
    private static readonly bool OnMono = Type.GetType("Mono.Runtime") is not null;
    private static readonly ConditionalWeakTable<TextBox, string> Texts = new();

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Texts.TryGetValue(box, out var text) ? text : "";
            set
            {
                Texts.Remove(box);
                Texts.Add(box, value ?? "");
                if (OnMono) return;
                if (box.IsHandleCreated) Cue(box);
                else box.HandleCreated += (_, _) => Cue(box);
            }
        }
    }

    private static void Cue(TextBox box) =>
        SendMessage(box.Handle, SetCueBanner, (IntPtr)1, Texts.TryGetValue(box, out var text) ? text : "");

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
}
