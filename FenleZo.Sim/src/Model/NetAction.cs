using System.Collections.Generic;

namespace FenleZo.Sim
{
    /// <summary>
    /// A state-changing player action sent over the network and replayed by Sim.ApplyAction. A
    /// says which one; the other fields are the arguments that kind reads.
    /// </summary>
    public class NetAction
    {
        public NetActionKind A;
        // store / eat / equip
        public string Key;
        public int N;
        public int? Quick;
        public EquipSlotId Slot;
        // place
        public string Type;
        public float X, Y;
        public float? Facing;
        public string PlaceBpId;
        public PlaceActionMode Mode;
        public float? Ax, Ay;
        // craft / process
        public string BpId;
        public CraftHostRef Host;
        public string Rid;
        public int Qty;
        public string Out;
        // inventory arrangement
        public Dictionary<string, int> Inv;
        public QuickItem[] QuickSlots;
        public int ArrangeSlot;
        // grave
        public int GraveId;
    }

    /// <summary>
    /// The host's world state sent to guests (Sim.EncodeSnapshot / ApplySnapshot). Buildings and
    /// Bases are null when unchanged since the last snapshot.
    /// </summary>
    public class NetSnapshot
    {
        public int Tick;
        public int Day;
        public float DayT;
        public List<PlayerSnap> Players = new List<PlayerSnap>();
        public List<Monster> Monsters = new List<Monster>();
        public Dictionary<string, int> Storage;
        public List<Building> Buildings;
        public List<Base> Bases;
        public int? BaseVersion;
    }

    /// <summary>
    /// One player in a snapshot. Inventory, slots, gold, resources, equipment and vitals are only
    /// filled when they changed, so they are null otherwise.
    /// </summary>
    public class PlayerSnap
    {
        public int Pid;
        public float X, Y;
        public float Hp, MaxHp;
        public float Facing;
        public string Cmd;
        public bool Dead;
        public string Weapon;
        public string Armor;
        public Dictionary<string, int> Inv;
        public QuickItem[] Quick;
        public int? Slot;
        public int? Gold;
        public ResourcePool? Res;
        public QuickItem[] Equip;
        public float? Hunger;
        public float? Thirst;
    }
}
