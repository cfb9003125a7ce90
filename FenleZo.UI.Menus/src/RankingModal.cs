/*
 * Shows the survival-day ranking in a modal. Open takes the modal layer and the logged-in nickname
 * from the host. OpenOn builds the modal with a loading label and a close button, and the
 * FetchRanking success callback swaps the label for one row per entry through Fill. Rows whose
 * nickname matches the given one get a green background, a border and a tag.
 */
using System.Collections.Generic;
using FenleZo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI.Menus
{
	/// <summary>명예의 전당(생존일 랭킹) 모달.
	///  자기 행은 초록으로 강조한다.</summary>
	public static class RankingModal
	{
		static readonly string[] MEDALS = { "🥇", "🥈", "🥉" };

		public static void Open(MenuRoot host)
		{
			// Without a host or its modal layer, nothing is opened and no request is sent.
			if (host == null || host.ModalLayer == null) return;
			OpenOn(host.ModalLayer, AuthSession.Nickname);
		}

		public static void OpenOn(VisualElement layer, string myNick)
		{
			var m = MenuModal.Open(layer, "생존 랭킹", 340f, true);
			var list = ScrollStyle.Vertical(420f);
			m.Body.Add(list);
			var loading = Widgets.Text("불러오는 중…", 13, Theme.Muted);
			list.Add(loading);
			var b = Widgets.Button("닫기", m.Close);
			Theme.Padding(b, 8f, 18f);
			b.style.alignSelf = Align.Center;
			b.style.marginTop = 14f;
			m.Body.Add(b);
			// Both callbacks capture this variable: the error callback stores the message here,
			// and Fill shows it instead of the empty-list text when rows is null or empty.
			string failMsg = null;
			Api.FetchRanking(rows =>
			{
				// The response can arrive after the user has closed the modal, so nothing is added
				// to a list that is no longer shown.
				if (!m.IsOpen) return;
				loading.RemoveFromHierarchy();
				Fill(list, rows, myNick, failMsg);
			}, e => failMsg = e.Message);
		}

		static void Fill(ScrollView list, List<RankRow> rows, string myNick, string failMsg)
		{
			if (rows == null || rows.Count == 0)
			{
				list.Add(Widgets.Text(failMsg ?? "아직 기록이 없어요", 13,
					failMsg != null ? MenuStyle.ErrCol : Theme.Muted2));
				return;
			}
			for (int i = 0; i < rows.Count; i++)
			{
				var r = rows[i];
				// A null or empty nickname matches no row, and every row carrying the same
				// nickname is highlighted.
				bool me = !string.IsNullOrEmpty(myNick) && r.Nickname == myNick;
				var row = new VisualElement();
				row.style.flexDirection = FlexDirection.Row;
				row.style.alignItems = Align.Center;
				Theme.Padding(row, 6f, 8f);
				Theme.Radius(row, 0f);
				row.style.marginBottom = 3f;
				if (me)
				{
					row.style.backgroundColor = Theme.Rgb(0x1F3320);
					Theme.Border(row, Theme.Rgb(0x3A5A3A), 1f);
				}
				list.Add(row);
				// The first three places get medals and later ones show their 1-based rank in a
				// muted colour; for example, index 3 shows 4.
				var rk = new Label(i < MEDALS.Length ? MEDALS[i] : NumStr.Of(i + 1));
				rk.style.width = 28f;
				rk.style.flexShrink = 0f;
				rk.style.unityTextAlign = TextAnchor.MiddleCenter;
				rk.style.color = i < MEDALS.Length ? Theme.Text : Theme.Muted2;
				row.Add(rk);
				var nm = new Label(r.Nickname ?? string.Empty);
				nm.style.flexGrow = 1f;
				nm.style.unityFontStyleAndWeight = FontStyle.Bold;
				nm.style.color = Theme.Text;
				row.Add(nm);
				if (me)
				{
					var tag = new Label("(나)");
					tag.style.fontSize = 11f;
					tag.style.color = Theme.Green;
					tag.style.marginRight = 6f;
					row.Add(tag);
				}
				var days = new Label(NumStr.Of(r.Days) + "일");
				days.style.color = Theme.Green;
				days.style.unityFontStyleAndWeight = FontStyle.Bold;
				row.Add(days);
				var kills = new Label("처치 " + NumStr.Of(r.Kills));
				kills.style.width = 62f;
				kills.style.flexShrink = 0f;
				kills.style.fontSize = 12f;
				kills.style.color = Theme.Muted2;
				kills.style.unityTextAlign = TextAnchor.MiddleRight;
				row.Add(kills);
			}
		}
	}
}
