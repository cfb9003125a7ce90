using System.Collections.Generic;

namespace FenleZo.Sim
{
    /// <summary>Where a player fell: the dropped items wait here until ExpireAt (a day float).</summary>
    public class PlayerGrave
    {
        public int Id;
        public float Gx, Gy;
        public float DiedAt;
        public float ExpireAt;
        public string OwnerName;
        public Dictionary<string, int> Items = new Dictionary<string, int>();
    }

    /// <summary>A marker left where an animal died; removed when T (seconds) runs out.</summary>
    public class AnimalGrave
    {
        public float X, Y;
        public AnimalSpecies Species;
        public float T;
    }

    /// <summary>A settler who died; kept so it can be revived with the same name and contract.</summary>
    public class FallenWorker
    {
        public int Id;
        public string Name;
        public WorkerSpec Spec;
        public bool Hired;
        public int Salary;
    }

    /// <summary>Belongings left at a spot for the AI player to walk to and pick up.</summary>
    public class Tombstone
    {
        public float X, Y;
        public Dictionary<string, int> Items = new Dictionary<string, int>();
    }
}
