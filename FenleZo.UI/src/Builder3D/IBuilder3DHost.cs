/*
 * Declares everything the builder panel can read or trigger on the editor side: document tabs and
 * saving, recipe loading and global publishing, part editing, transform, sun, stats, skill orbs
 * and motor settings. It holds no logic of its own; each member is a property read or a command
 * answered by the implementer. Several values come as a live setter plus a separate Commit call
 * (transform, roof, motor speed and swing), so a caller can stream intermediate values and then
 * finish with one commit. FlashHook runs the other way, letting the implementer push toast text
 * back to the panel.
 */
using System;
using System.Collections.Generic;
using FenleZo.Build;

namespace FenleZo.UI.Builder3D
{
    /// <summary>빌더 패널이 부르는 편집기 쪽 — 렌더(Builder3DEditor)가 구현한다. 패널은 이 문으로만 읽고 쓴다.</summary>
    public interface IBuilder3DHost
    {
        // ── 문서 ──
        string DocName { get; set; }
        /// <summary>
        /// Tabs are value-type rows, so each row read from the list is a struct copy and changing
        /// its fields does not reach the editor.
        /// </summary>
        IReadOnlyList<DocTab> DocTabs { get; }
        void NewDoc();
        void SwitchDoc(int id);
        void CloseDoc(int id);
        bool IsDocDirty(int id);
        void Save();
        void SaveAs();
        IReadOnlyList<RecipeRow> ListRecipes();
        /// <summary>
        /// The bool mirrors RecipeRow.Global, so a row's Id and Global can be passed straight
        /// through.
        /// </summary>
        void LoadRecipe(string id, bool global);
        bool IsAdmin { get; }
        IReadOnlyList<SkinTargetRow> ListSkinTargets();
        void PublishGlobal(string targetId);
        void CloseBuilder();
        void MakeBuilding();
        bool CanCraft { get; }
        void CraftCurrent();

        // ── 편집 ──
        void Undo();
        void Redo();
        void DeleteSelection();
        void Duplicate();
        void FlipSelection();
        void FrameAll();
        bool MirrorOn { get; }
        void ToggleMirror();
        float ZoomPercent { get; }
        int MassCount { get; }
        string SelectedKindName { get; }
        void AddMass(string matKey);
        void AddOpening(string kind);
        void AddGrip();
        void RemoveGrip();
        void SetSelShape(string kind);
        void SetSelMaterial(string matKey);
        /// <summary>
        /// Takes a nullable RGB value, so null is a valid argument distinct from any colour.
        /// </summary>
        void SetSelColor(int? rgbHex);
        bool CanSwapMaterial(string matKey);
        bool IsMatUnlocked(string matKey);
        void BeginPaletteDrag(string payload);
        void DropPaletteAtCursor();
        IReadOnlyDictionary<string, int> Bom { get; }
        /// <summary>보유량, 모르면 -1.</summary>
        int HeldOf(string matKey);
        IReadOnlyList<HierRow> Hierarchy { get; }
        void SelectById(int id);
        void ToggleVisibility(int id);

        // ── 변환 ──
        XformValues Xform { get; }
        void ApplyXform(float px, float py, float pz, float rx, float ry, float rz, float sx, float sy, float sz);
        void CommitXform();

        // ── 태양 ──
        void SetSun(float aziDeg, float elevDeg);
        void SetSunHour(float hour);

        // ── 능력치 ──
        StatSnapshot Stats { get; }
        void SetDocKind(BlueprintKind k);
        void SetWeaponLine(WeaponLineKind k);
        void SetWeaponRole(WeaponRole k);
        void SetBuildingRole(string key);
        void SetRoofHeight(float h);
        void SetRoofBulge(float b);
        void CommitRoof();
        List<string> SkillOrbs();
        List<SkillOrbRow> AvailableSkillOrbs();
        /// <summary>
        /// Slot is a plain index and the call returns a bool reporting the outcome, while
        /// ClearSkillOrb returns nothing.
        /// </summary>
        bool SetSkillOrb(int slot, string skillId);
        void ClearSkillOrb(int slot);

        // ── 모터 ──
        bool MotorPanelVisible { get; }
        string MotorLabel { get; }
        int MotorAxis { get; }
        float MotorSpeed { get; }
        float MotorSwingDeg { get; }
        bool MotorYoyo { get; }
        bool MotorPreviewOn { get; }
        bool MotorLinkPicking { get; }
        IReadOnlyList<MotorLinkRow> MotorLinks { get; }
        void SetMotorAxis(int axis);
        void SetMotorSpeed(float v);
        void CommitMotorSpeed();
        void SetMotorSwing(float deg);
        void CommitMotorSwing();
        void ToggleMotorYoyo();
        void ToggleMotorPreview();
        void ToggleMotorLinkPick();
        void ToggleMotorPistonLink(int id);
        void UnlinkMotor(int id);

        /// <summary>편집기가 토스트를 띄울 때 부르는 패널 쪽 훅.</summary>
        Action<string> FlashHook { get; set; }
    }
}
