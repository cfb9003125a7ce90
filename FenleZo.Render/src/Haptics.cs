namespace FenleZo.Render
{
    /// <summary>
    /// Controller/phone vibration. This build has no vibration device, so there is nothing to set up.
    /// </summary>
    public static class Haptics
    {
        public static void Init() { }
    }
}
