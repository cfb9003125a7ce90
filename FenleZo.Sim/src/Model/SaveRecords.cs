using System.Collections.Generic;

namespace FenleZo.Sim
{
    // Save records: the JSON shape of the character save (FenleZo.Net.CharacterSave). Field names
    // are the short keys written to the file; nullable fields are absent in older saves.

    /// <summary>A settler (Sim.SerializeWorkers / LoadWorkers).</summary>
    public class WorkerSave
    {
        public int Id;
        public string N;
        public float X, Y, Hx, Hy;
        public WorkerSpec Sp;
        /// <summary>Keys of AptitudeUtil, WorkerJobUtil, TraitUtil and FocusUtil.</summary>
        public string Ap, Jb, Tr, Fc;
        /// <summary>Help-build flag as 0/1.</summary>
        public int Hb;
        public float? Hu, Hp;
        public bool Hd;
        public float Cd;
        public int Sl;
        public float? St;
        public int? Ag;
        /// <summary>"m" or "f".</summary>
        public string Gd;
        public Personality? Ps;
        public int? Mi;
        public Dictionary<int, float> Rel;
        /// <summary>Expedition seconds left, when away.</summary>
        public float? Ex;
    }

    /// <summary>A villager (Sim.SerializeVillagers / LoadVillagers).</summary>
    public class VillagerSave
    {
        public int Id;
        public string N;
        public int M;
        public float X, Y;
        public Personality? Ps;
        public Dictionary<int, float> Rel;
    }

    /// <summary>
    /// A base or tamed animal (Sim.SerializeAnimals / LoadAnimals). Day values (Rl, Due, Ad) are
    /// stored relative to the save's day.
    /// </summary>
    public class AnimalSave
    {
        public AnimalSpecies Sp;
        public AnimalSex Sx;
        public AnimalStage St;
        public float X, Y, Hx, Hy;
        public bool Tamed;
        /// <summary>Pet flag as 0/1.</summary>
        public int Pet;
        public float? Ph, Hpy;
        public int Ct;
        public int? Mc;
        public float? Mm;
        public float Rl;
        public float? Hg, Th;
        public bool Pg;
        public float? Due, Ad, Bc;
    }

    /// <summary>A carried animal (Sim.LoadCaught); T is whole seconds left.</summary>
    public class CaughtSave
    {
        public AnimalSpecies Species;
        public AnimalSex Sex;
        public AnimalStage Stage;
        public bool Tamed;
        public int Coat;
        public int T;
    }

    /// <summary>A pen marker (Sim.SerializePenMarkers / LoadPenMarkers).</summary>
    public class PenMarkerSave
    {
        public int Id;
        public float X, Y;
        public AnimalSpecies? Sp;
        public string Nm;
        public int T;
    }

    /// <summary>A player grave; the items are two parallel lists.</summary>
    public class PlayerGraveSave
    {
        public int Id;
        public float X, Y;
        public float Died, Exp;
        public string Owner;
        public List<string> ItemKeys;
        public List<int> ItemQty;
    }

    /// <summary>The rival shelters and the conquest counters (Sim.SerializeRivals / LoadRivals).</summary>
    public class RivalsSave
    {
        public int? Conquered, Repelled, Bosses;
        /// <summary>Endgame reached as 0/1.</summary>
        public int? Endgame;
        public List<RivalShelterSave> List;
    }

    /// <summary>One rival shelter, keyed on load by its rounded position.</summary>
    public class RivalShelterSave
    {
        public float X, Y;
        /// <summary>RivalDispositionUtil key.</summary>
        public string D;
        public float? T, P, H, Mh;
        public Dictionary<string, int> St;
        public int? Rc;
    }
}
