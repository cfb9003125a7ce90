// FenleZo.UI.Uitk, imported by Builder3DEditor.7.cs; the UI Toolkit helpers (Theme, Widgets,
// UIFonts) are in FenleZo.UI and the editor uses none of them.
namespace FenleZo.UI.Uitk
{
}
