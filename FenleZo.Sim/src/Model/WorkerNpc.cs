using System.Collections.Generic;

namespace FenleZo.Sim
{
    /// <summary>
    /// A settler of the shelter. Made by Sim.MakeWorker, moved by SimDefs.MoveToward (it is a
    /// Mover), saved through WorkerSave.
    /// </summary>
    public class WorkerNpc : Mover
    {
        public int Id;
        public string Name;
        public float HomeX, HomeY;
        public float Facing, FaceTarget;

        // ── role ──
        public WorkerSpec Spec;
        public Aptitude Apt;
        public WorkerJob Job;
        public Trait Trait;
        /// <summary>Null for aptitudes that have no life focus.</summary>
        public Focus? LifeFocus;
        /// <summary>Null counts as off in the panels.</summary>
        public bool? HelpBuild;
        public WorkerCommand Command;
        /// <summary>True for a rival ally that fights with the shelter; allies are never saved.</summary>
        public bool Ally;

        // ── work ──
        public WorkerState State;
        public int? TargetId;
        public float GatherCd, Swing, AttackCd;
        public int Carry;
        public CarryLoad Load;
        public float StallT;
        public float? StallLastD;
        public int? TidyKey;
        public ToolLoan Tool;
        public int? ToolHomeKey;
        /// <summary>Seconds left on an expedition; above 0 while away.</summary>
        public float ExpT;
        public int? HomeBuildingId;

        // ── needs ──
        public float Hp, MaxHp;
        public float Hunger, Fatigue;
        public float FeedT;
        public float RestCd, RestT;
        public bool Resting;
        public float Satisfaction;
        public int SatArrowDir;
        public float SatArrowT;

        // ── contract ──
        public bool Hired;
        public float ContractDays;
        public int Salary;

        // ── person ──
        public int Age;
        public Gender Gender;
        public Personality Personality;
        public int ModelIdx;
        public Dictionary<int, float> Relations = new Dictionary<int, float>();

        // ── social / thoughts ──
        public SocState Soc;
        public float SocGoalX, SocGoalY, SocT, SocChatCd, SocEmoteT;
        public int? SocPartner;
        public string Activity;
        public string Thought;
        public string ThoughtCat;
        public float ThoughtCd;
        public string ThoughtText;
    }
}
