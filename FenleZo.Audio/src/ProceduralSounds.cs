/*
 * Enumerations naming the procedural sound cues, material kinds, UI cues, music tracks, mixer
 * buses and clip sets of the audio code.
 */
namespace FenleZo.Audio
{
    public enum ProcSound
    {
        FellWood, FellStone,
        GatherWood, GatherOre, GatherStone,
        BuildWood, BuildStone, BuildMetal,
        FenceWood, FenceStone, FenceMetal,
        RollWood, RollStone, RollMetal,
        Footstep, Bird, Cricket, Owl,
        Crackle, Growl, Clash,
        PadDay, PadNight, FireBed, MonsterDrone,
        /// <summary>
        /// Count is the number of cues before it, because values run from 0 upward.
        /// </summary>
        Count
    }

    public enum MatKind { Wood, Stone, Ore, Metal }

    // Ui() plays the popup for Open and the click for any other cue; the opening cues share Open.
    public enum UiSfx
    {
        Click, Open,
        Button, Toggle, Close, Confirm, Craft,
        OpenPage = Open, OpenWindow = Open, Popup = Open,
    }

    public enum BgmTrack
    {
        /// <summary>
        /// None sits at -1, so Day0 is 0 and Count is 4, the number of real tracks.
        /// </summary>
        None = -1,
        Day0, Day1, Night, Raid,
        Count
    }

    public enum Bus { Sfx, Ui, Ambient, Music, Count }

    public enum ClipGroup
    {
        GatherWood, GatherOre, Walk, Owl, Thunder,
        AtkSword, AtkAxe, Boss,
        WoodDrag, StoneDrag, BuildLoop,
        Count
    }

    public enum ClipId { UiClick, Popup, Bonfire, Rain, Count }
}
