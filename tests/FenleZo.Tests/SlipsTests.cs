using System;
using System.Linq;
using FenleZo.Build;
using FenleZo.Core;
using FenleZo.Net;
using FenleZo.Net.Save;
using FenleZo.Render;
using FenleZo.Render.Builder3D;
using FenleZo.Sim;
using UnityEngine;
using Xunit;
using static FenleZo.Tests.Drive;

namespace FenleZo.Tests
{
    /// <summary>
    /// Slips of the first commit that play showed giving wrong results (issue 14), each checked in the
    /// game scene the player host starts (see RenderUiBoot).
    /// </summary>
    [Collection("RenderUi")]
    public class SlipsTests : IDisposable
    {
        public SlipsTests(RenderUiBoot boot)
        {
            if (GameRoot.I == null) RenderUiBoot.LoadGame();
            RunFrames(() => GameRoot.I != null && GameRoot.I.Ready, "game ready");
        }

        public void Dispose()
        {
            if (Builder3DLauncher.IsOpen) Builder3DLauncher.CloseBuilder();
            if (GameRoot.I != null) UnityEngine.Object.Destroy(GameRoot.I.gameObject);
            PlayerLoop.RunFrame();
        }

        [Fact]
        public void HouseTool_Passives_EquipDuringGathering_AndOfflineAutosave()
        {
            // 1. The builder's 집 tool makes a building design, offered under 설계 건물.
            Assert.True(Builder3DLauncher.OpenBuilder());
            var ed = Builder3DEditor.Instance;
            Click("집");
            ed.DocName = "네 벽 집";
            Click("저장");
            Builder3DLauncher.CloseBuilder();
            Blueprint house = SkinRegistry.AllBlueprints().Single(b => b.Name == "네 벽 집");
            Assert.Equal(BlueprintKind.Building, house.Kind);

            // 2. Passives learned as the 단련 panel does stay through a tool swap and a re-derive of
            // the slots (what a load does).
            var sim = GameRoot.I.Sim;
            var p = sim.Player;
            string axe = p.GetEquip(EquipSlotId.Axe).Key;
            // The player gathers on its own; a move order puts the main weapon back in hand first.
            sim.OrderMoveTo(p.X + 3f, p.Y);
            RunFrames(() => p.EquippedWeapon == p.GetEquip(EquipSlotId.MainHand).Key, "the main weapon in hand");
            p.PassiveNodes.Add("core_hp1");
            p.PassiveNodes.Add("core_hp2");
            sim.ApplyPassiveTree();
            float learned = p.MaxHp;
            Assert.True(learned > 100f, "core_hp nodes gave no max HP: " + learned);

            var tree = sim.Nodes.Where(n => n.Type == ResourceNodeType.Tree)
                .OrderBy(n => (n.X - p.X) * (n.X - p.X) + (n.Y - p.Y) * (n.Y - p.Y)).First();
            sim.OrderGather(tree.Id);
            RunFrames(() => p.EquippedWeapon == axe, "the axe taken up to gather");
            Assert.Equal(learned, p.MaxHp);

            // 3. A weapon equipped while the axe is borrowed stands when gathering stops.
            p.Inventory["copper_sword"] = 1;
            Assert.True(sim.EquipToSlot(EquipSlotId.MainHand, "copper_sword"));
            RunFrames(() => p.EquippedWeapon == axe, "gathering goes on with the axe");
            sim.OrderMoveTo(p.X + 3f, p.Y);
            RunFrames(() => p.EquippedWeapon != axe, "gathering stopped");
            Assert.Equal("copper_sword", p.EquippedWeapon);

            sim.SyncEquipFromSlots();
            Assert.Equal(learned, p.MaxHp);

            // 4. Offline, with no runner yet (a later session: the menu made none), the autosave ticks.
            LocalStore.WipeForTests();
            NetMode.GoOffline();
            MeResult me = null;
            WorldRepo.CreateWorld("슬립", null, r => me = r, e => Assert.Fail(e.ToString()));
            RunFrames(() => me != null, "offline world");
            var runner = UnityEngine.Object.FindAnyObjectByType<ApiRunner>(FindObjectsInactive.Include);
            if (runner != null) UnityEngine.Object.DestroyImmediate(runner.gameObject);
            SaveService.Shutdown();
            try
            {
                SaveService.Ensure(sim, me.Save, me.Save.WorldSeed);
                p.Gold = 777;
                float start = Time.unscaledTime;
                RunFrames(() => Time.unscaledTime - start > SaveService.AUTOSAVE_SEC + 0.1f, "autosave timer");
                LocalStore.InvalidateCache();
                Assert.Equal(777, LocalStore.Load().Active.Character.Gold);
            }
            finally
            {
                SaveService.Shutdown();
                NetMode.ResetForTests();
                AuthSession.Clear();
            }
        }
    }
}
