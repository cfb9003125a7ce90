// FenleZo.Items: the items namespace that Sim.9 imports; Sim uses none of its types.
namespace FenleZo.Items
{
}
