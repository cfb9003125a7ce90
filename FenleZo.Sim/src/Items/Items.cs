// FenleZo.Items: the items namespace that Sim.AnimalUpdate.cs imports; Sim uses none of its types.
namespace FenleZo.Items
{
}
