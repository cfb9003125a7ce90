/*
 * Catalogue asset pairing a render Material with its UI colour; MaterialLookup keys it by SaveID.
 */
using UnityEngine;

namespace Beldato.PolyActors
{
    [CreateAssetMenu(fileName = "CharacterMaterial", menuName = "Beldato/PolyActors/Character Material")]
    public class CharacterMaterial : SavableObject
    {
        public Material Material;
        public Color UIColor;
    }
}
