// Stand-in for Unity's uGUI Text (keeps its string).
namespace UnityEngine.UI
{
    public class Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
    }
}
