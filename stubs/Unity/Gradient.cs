// Stand-in for Unity's Gradient, GradientColorKey and GradientAlphaKey (keys kept; Evaluate blends linearly between them).
namespace UnityEngine
{
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            var ck = colorKeys;
            if (ck != null && ck.Length > 0)
            {
                c = ck[0].color;
                if (time >= ck[ck.Length - 1].time) c = ck[ck.Length - 1].color;
                else
                    for (int i = 0; i < ck.Length - 1; i++)
                        if (time >= ck[i].time && time <= ck[i + 1].time)
                        {
                            float span = ck[i + 1].time - ck[i].time;
                            c = Color.Lerp(ck[i].color, ck[i + 1].color, span > 0f ? (time - ck[i].time) / span : 1f);
                            break;
                        }
            }
            float a = 1f;
            var ak = alphaKeys;
            if (ak != null && ak.Length > 0)
            {
                a = ak[0].alpha;
                if (time >= ak[ak.Length - 1].time) a = ak[ak.Length - 1].alpha;
                else
                    for (int i = 0; i < ak.Length - 1; i++)
                        if (time >= ak[i].time && time <= ak[i + 1].time)
                        {
                            float span = ak[i + 1].time - ak[i].time;
                            a = Mathf.Lerp(ak[i].alpha, ak[i + 1].alpha, span > 0f ? (time - ak[i].time) / span : 1f);
                            break;
                        }
            }
            c.a = a;
            return c;
        }
    }
}
