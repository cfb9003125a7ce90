// FenleZo.Items: the items namespace that Sim.9 imports. No type of it is used by the first
// commit, so it is declared empty here to keep that using valid.
namespace FenleZo.Items
{
}
