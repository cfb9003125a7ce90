// FenleZo.UI.Hud, imported by Builder3DEditor.7.cs; the HUD classes are in FenleZo.UI and the
// editor uses none of them.
namespace FenleZo.UI.Hud
{
}
