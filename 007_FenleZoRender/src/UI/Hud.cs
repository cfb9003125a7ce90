// Builder3DEditor.7.cs imports FenleZo.UI.Hud; the HUD classes it once held live in FenleZo.UI
// (009), and the editor uses none of them, so the namespace is only declared here.
namespace FenleZo.UI.Hud
{
}
