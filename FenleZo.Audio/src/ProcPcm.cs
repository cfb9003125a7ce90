namespace FenleZo.Audio
{
    // Mono PCM produced by one bake, with the makeup gain that restores its original peak.
    public sealed class ProcPcm
    {
        /// <summary>
        /// Kept within full scale by Compensate; the playback volume multiplies by Gain to restore
        /// the level.
        /// </summary>
        public float[] Data;
        public bool Loop;
        public float Gain = 1f;
    }
}
