using System;
using System.Collections.Generic;
using UnityEngine;

namespace Beldato.PolyActors
{
    /// <summary>
    /// Asset holding one swappable outfit piece; its SaveID comes from SavableObject so saved
    /// characters can refer to it.
    /// </summary>
    [CreateAssetMenu(fileName = "ModularPart", menuName = "Beldato/PolyActors/Modular Part")]
    public class ModularPart : SavableObject
    {
        public String PartName;
        public GameObject Model;

        public Sprite Icon;
        public bool ControlsSockets; //if true, connect items to model blendshape sockets
        [Range(0, 1f)] public float HandsAdjustment; //How much to move hands closer to body when equipped
        public Parts CoveringParts;
        public string OverrideSocketNames; // overridden this is the comma separated list of blend shapes

        public ExtraBlendShape ExtraBlendShape;



        //Populated at runtime
        public static Dictionary<String, Metadata> MetadataDatabase = new Dictionary<string, Metadata>();
    }

    /// <summary>
    /// Per-part data kept outside the asset; Layer is never set in this code.
    /// </summary>
    public class Metadata
    {
        public Parts CoveringParts;
        public int Layer;
    }


    [Serializable]
    public class ExtraBlendShape
    {
        public string Name;
        [Range(0, 1f)] public float Value;
    }
}
