/*
 * Asset that CharacterManager loads from Resources by the name References. It supplies the base
 * prefab to instantiate, along with material, body and animation-state lists.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Beldato.PolyActors
{
    [CreateAssetMenu(fileName = "CharacterMaterials", menuName = "Beldato/PolyActors/CharacterReferences")]
    public class CharacterReferences : ScriptableObject
    {
        public List<CharacterMaterial> BaseMaterials;
        public List<CharacterMaterial> ClothesMaterials;
        public List<CharacterMaterial> HairMaterials;
        public int DefaultMaterialIndex = 0;
        public GameObject BasePrefab;
        public List<ModularPart> Bodies;
        public List<string> BodyAnimationStates;
        public List<string> FaceAnimationStates;
    }
}
