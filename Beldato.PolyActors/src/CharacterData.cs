/*
 * Serializable record of a character's three blend-shape values, its chosen parts and items, its
 * materials and its body, with each reference stored as a ulong id and each part or item paired
 * with its category id.
 */
using System;
using System.Collections.Generic;

namespace Beldato.PolyActors {
    [Serializable]
    public class CharacterData {
        public float Weight;
        public float Gender;
        public float Shape;
        public List<Data> CharacterParts = new List<Data>();
        public List<Data> CharacterItems = new List<Data>();
        public ulong BaseMaterial;
        public ulong HairMaterial;
        public ulong ClothesMaterial;
        public ulong Body;
        
        [Serializable]
        public class Data {
            public ulong Item;
            public ulong Category;
        }
    }
}
