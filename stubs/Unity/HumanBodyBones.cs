// Stand-in for Unity's HumanBodyBones (the humanoid bone ids, same values as Unity).
namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Spine = 7, Chest, Head = 10,
        LeftHand = 17, RightHand,
        RightIndexProximal = 42,
        RightMiddleProximal = 45,
        RightLittleProximal = 51,
        UpperChest = 54
    }
}
