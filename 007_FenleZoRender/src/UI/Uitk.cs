// Builder3DEditor.7.cs imports FenleZo.UI.Uitk; the UI Toolkit helpers it once held live in
// FenleZo.UI (009: Theme, Widgets, UIFonts), and the editor uses none of them, so the namespace is
// only declared here.
namespace FenleZo.UI.Uitk
{
}
