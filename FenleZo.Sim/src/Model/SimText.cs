namespace FenleZo.Sim
{
    public partial class Sim
    {
        /// <summary>
        /// Picks the line to show from a Korean / English pair. The game ships in Korean only (no
        /// language setting exists), so the Korean text is returned.
        /// </summary>
        static string _cs(string ko, string en) => ko;
    }
}
