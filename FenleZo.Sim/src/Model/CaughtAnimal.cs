using System.Collections.Generic;
using FenleZo.Core;

namespace FenleZo.Sim
{
    /// <summary>An animal carried by the player; it is released when T (seconds) runs out.</summary>
    public class CaughtAnimal
    {
        public AnimalSpecies Species;
        public AnimalSex Sex;
        public AnimalStage Stage;
        public bool Tamed;
        public int Coat;
        public float T;
    }
}
