using System;
using System.Collections.Generic;
using UnityEngine;

namespace Beldato.PolyActors
{
    /// <summary>
    /// Slot asset; DefaultPart is kept as its own field and is not required to be in Parts.
    /// </summary>
    [CreateAssetMenu(fileName = "PartCategory", menuName = "Beldato/PolyActors/Part Category")]
    //Represents the set of ModularParts which can legally be equipped to one slot, eg: TORSO, HAT, EARS, ARMOUR, 
    public class PartCategory : SavableObject
    {

        public String CategoryName;

        public ModularPart DefaultPart;
        public List<ModularPart> Parts;
    }
}
