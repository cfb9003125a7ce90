/*
 * Lists the player's worlds as cards in a scroll view, the active one first and then the slots. It
 * uses a prefetched response when one is supplied and not cancelled, and otherwise makes a fresh
 * WorldRepo request. Tapping a card either enters the active world or switches to a slot and
 * fetches it; both end in Host.EnterGame with an entry built by ToEntry. The delete button asks
 * for confirmation, deletes and reloads. _busy is set while a request runs so that further taps,
 * deletes and Back are ignored, and Render or a failure clears it.
 */
using System.Collections.Generic;
using FenleZo.Core;
using FenleZo.Net;
using FenleZo.Net.Save;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI.Menus
{
	/// <summary>이어하기 = 월드 고르기.
	///  진행 중인 월드 카드 + 슬롯 월드들.
	///  탭하면 그 월드로 입성, 카드에서 삭제도 한다. 새 월드는 "＋ 새로하기".
	///  <see cref="CharListPrefetch"/>가 앞당겨 왔으면 그 응답을, 아니면 바로 받아온다.</summary>
	public sealed class WorldSelectScreen : MenuScreen
	{
		readonly CharListPrefetch _prefetch;
		VisualElement _col;
		Label _err;
		bool _busy;

		public WorldSelectScreen(CharListPrefetch prefetch = null) { _prefetch = prefetch; }

		public override void Build(VisualElement col)
		{
			_col = col;
			Load(_prefetch);
		}

		public override void OnHide()
		{
			base.OnHide();
			_prefetch?.Cancel();
		}

		public override bool Back()
		{
			// While a request runs, Back is swallowed: it returns true without navigating.
			if (_busy) return true;
			Host.Go(new FrontScreen(null));
			return true;
		}

		void Load(CharListPrefetch pre)
		{
			_col.Clear();
			_col.Add(MenuStyle.Head("이어하기"));
			_col.Add(MenuStyle.Note("불러오는 중…"));
			// A cancelled prefetch is skipped, and retry passes null, so a retry always fetches
			// fresh.
			if (pre != null && !pre.Cancelled)
			{
				pre.Then((data, err) =>
				{
					if (err != null) { ShowError(err.Message); return; }
					Render(data);
				});
				return;
			}
			Track(WorldRepo.ListCharacters(Render, e => ShowError(e.Message)));
		}

		void ShowError(string msg)
		{
			_col.Clear();
			_col.Add(MenuStyle.Head("이어하기"));
			_col.Add(MenuStyle.Err(msg));
			_col.Add(MenuStyle.Item("다시 시도", MenuStyle.ItemKind.Go, () => Load(null)));
			_col.Add(MenuStyle.Item("← 뒤로", MenuStyle.ItemKind.Sub, () => Host.Go(new FrontScreen(null))));
		}

		void Render(CharList data)
		{
			_busy = false;
			_col.Clear();
			_col.Add(MenuStyle.Head("이어하기"));
			var active = data != null ? data.Active : null;
			bool hasActive = active != null && !string.IsNullOrEmpty(active.Nickname);
			// A null response or a null slot list counts as empty.
			var slots = data != null && data.Slots != null ? data.Slots : new List<CharSlot>();

			// 카드가 늘어도 화면을 넘지 않도록 높이를 정한 스크롤 뷰에 담는다
			var wlist = MenuStyle.List(300f);
			_col.Add(wlist);
			if (hasActive)
			{
				var a = active;
				var card = new MenuStyle.WorldCard(a.Nickname, a.Level, a.Days, (long)a.Gold, "현재 월드",
					EnterActive, () => AskDelete(a.Nickname, true, 0));
				wlist.Add(card.Root);
			}
			for (int i = 0; i < slots.Count; i++)
			{
				var s = slots[i];
				// Copied into locals so each card's callbacks keep this slot's index and name.
				int idx = s.Idx;
				string nm = s.Nickname;
				var card = new MenuStyle.WorldCard(nm, s.Level, s.Days, (long)s.Gold, null,
					() => SwitchTo(idx), () => AskDelete(nm, false, idx));
				wlist.Add(card.Root);
			}
			if (!hasActive && slots.Count == 0)
				_col.Add(MenuStyle.Note("아직 월드가 없습니다. 아래에서 시작하세요."));

			_err = MenuStyle.Err("");
			_col.Add(_err);

			int count = (hasActive ? 1 : 0) + slots.Count;
			// Without a positive Max, the limit is count + 1, so the new-world item always shows.
			// With Max = 3 and one active world plus two slots, count is 3 and the item is hidden.
			int max = data != null && data.Max > 0 ? data.Max : count + 1;
			if (count < max)
				_col.Add(MenuStyle.Item("＋ 새로하기", MenuStyle.ItemKind.Go,
					() => Host.Go(new NewWorldScreen(false, null, AuthSession.IsAdmin,
						() => new WorldSelectScreen(null)))));
			_col.Add(MenuStyle.Item("← 뒤로", MenuStyle.ItemKind.Sub, () => Host.Go(new FrontScreen(null))));
		}

		// ---- 행동 ---------------------------------------------------------

		void EnterActive()
		{
			if (_busy) return;
			_busy = true;
			Host.ShowLoading("월드를 여는 중…");
			Track(WorldRepo.FetchActive(
				me => Host.EnterGame(ToEntry(me)),
				e => { _busy = false; Host.HideLoading(); if (_err != null) _err.text = e.Message; }));
		}

		void SwitchTo(int idx)
		{
			if (_busy) return;
			_busy = true;
			Host.ShowLoading("월드를 여는 중…");
			// Switching changes the list, so the cached prefetch is dropped before the request.
			CharListPrefetch.Invalidate(); // 목록이 바뀐다
			Track(WorldRepo.SwitchCharacter(idx,
				_ => Track(WorldRepo.FetchActive(me => Host.EnterGame(ToEntry(me)), e => FailSwitch(e))),
				FailSwitch));
		}

		void FailSwitch(ApiError e)
		{
			_busy = false;
			Host.HideLoading();
			if (_err != null) _err.text = e.Message;
		}

		void AskDelete(string name, bool active, int idx)
		{
			if (_busy) return;
			Host.Confirm(active ? "현재 월드를 삭제할까요?" : "이 월드를 삭제할까요?",
				(string.IsNullOrEmpty(name) ? string.Empty : name + " · ") + "되돌릴 수 없습니다.",
				ok =>
				{
					if (!ok) return;
					_busy = true;
					Host.ShowLoading("삭제 중…");
					CharListPrefetch.Invalidate();
					Track(WorldRepo.DeleteCharacter(idx, active, _ =>
					{
						_busy = false;
						Host.HideLoading();
						// Reloads without the prefetch so that the list is fetched again after the
						// delete.
						Load(null);
					}, e =>
					{
						_busy = false;
						Host.HideLoading();
						if (_err != null) _err.text = e.Message;
					}));
				}, "삭제", true);
		}

		static MenuEntry ToEntry(MeResult me)
		{
			var save = me.Save;
			var ch = save != null ? save.Character : null;
			return new MenuEntry
			{
				Save = save,
				Nickname = me.Nickname,
				IsAdmin = me.IsAdmin,
				TutorialDone = me.TutorialDone,
				Difficulty = ch != null ? ch.Difficulty : null,
				WorldChunkRadius = ch != null && ch.WorldChunkRadius.HasValue ? ch.WorldChunkRadius.Value : 0,
				FreshWorld = false
			};
		}
	}
}
