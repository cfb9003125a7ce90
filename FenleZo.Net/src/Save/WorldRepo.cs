/*
 * Routes character and world operations to the server API when online and to LocalStore when
 * offline. In offline mode every callback runs synchronously, before the method returns an
 * ApiHandle already marked done, so callers can treat both paths alike. The offline tutorial flag
 * lives in PlayerPrefs, while online it is set through the API.
 */
using System;
using FenleZo.Sim;

namespace FenleZo.Net.Save
{
    public static class WorldRepo
    {
        const string KEY_OFFLINE_TUTORIAL_DONE = "abrpg_offline_tutorial_done";

        public static ApiHandle ListCharacters(Action<CharList> onOk, Action<ApiError> onError)
        {
            if (!NetMode.IsOffline) return Api.ListCharacters(onOk, onError);
            var a = LocalStore.Load();
            // The offline list has a fixed maximum of four slots, and Active is null when the
            // store holds no active world.
            var list = new CharList
            {
                Active = a.Active == null ? null : new CharActive
                {
                    Nickname = a.Nickname ?? "",
                    Days = a.Active.Days,
                    Level = a.Active.Character?.Level ?? 1,
                    Gold = a.Active.Character?.Gold ?? 0,
                },
                Slots = new System.Collections.Generic.List<CharSlot>(),
                Max = 4,
            };
            for (int i = 0; i < a.Slots.Count; i++)
            {
                var s = a.Slots[i];
                list.Slots.Add(new CharSlot
                {
                    Idx = i,
                    Nickname = s.Nickname ?? "",
                    Days = s.Save?.Days ?? 0,
                    Level = s.Save?.Character?.Level ?? 1,
                    Gold = s.Save?.Character?.Gold ?? 0,
                });
            }
            onOk?.Invoke(list);
            return Done();
        }

        public static ApiHandle FetchActive(Action<MeResult> onOk, Action<ApiError> onError)
        {
            if (!NetMode.IsOffline) return Api.FetchMe(onOk, onError);
            var a = LocalStore.Load();
            if (a.Active == null)
            {
                // Offline errors use BadRequest with status 0, since no HTTP request took place.
                onError?.Invoke(new ApiError(ApiErrorKind.BadRequest, 0, "저장된 오프라인 월드가 없습니다.", null));
                return Done();
            }
            bool tutorialDone = OfflineTutorialDone;
            // AuthSession is updated before onOk runs, so the callback already sees the current
            // nickname and tutorial flag.
            AuthSession.TutorialDone = tutorialDone;
            AuthSession.Nickname = a.Nickname ?? "";
            onOk?.Invoke(new MeResult
            {
                Save = a.Active.EnsureShape(),
                Nickname = a.Nickname ?? "",
                IsAdmin = false,
                TutorialDone = tutorialDone,
            });
            return Done();
        }

        static bool OfflineTutorialDone => UnityEngine.PlayerPrefs.GetInt(KEY_OFFLINE_TUTORIAL_DONE, 0) != 0;

        public static void MarkTutorialDone(Action onDone = null)
        {
            if (!NetMode.IsOffline)
            {
                // onDone runs whether the request succeeds or fails.
                Api.MarkTutorialDone(_ => onDone?.Invoke(), _ => { AuthSession.TutorialDone = true; onDone?.Invoke(); });
                return;
            }
            UnityEngine.PlayerPrefs.SetInt(KEY_OFFLINE_TUTORIAL_DONE, 1);
            UnityEngine.PlayerPrefs.Save();
            AuthSession.TutorialDone = true;
            onDone?.Invoke();
        }

        public static ApiHandle SwitchCharacter(int idx, Action<OkResult> onOk, Action<ApiError> onError)
        {
            if (!NetMode.IsOffline) return Api.SwitchCharacter(idx, onOk, onError);
            if (LocalStore.SwitchCharacter(idx)) onOk?.Invoke(new OkResult { Ok = true });
            else onError?.Invoke(new ApiError(ApiErrorKind.BadRequest, 0, "월드를 전환하지 못했습니다.", null));
            return Done();
        }

        public static ApiHandle DeleteCharacter(int idx, bool active, Action<DeleteCharacterResult> onOk, Action<ApiError> onError)
        {
            if (!NetMode.IsOffline)
                return active ? Api.DeleteActiveCharacter(onOk, onError) : Api.DeleteCharacter(idx, onOk, onError);
            if (LocalStore.DeleteCharacter(idx, active)) onOk?.Invoke(new DeleteCharacterResult { Ok = true });
            else onError?.Invoke(new ApiError(ApiErrorKind.BadRequest, 0, "월드를 삭제하지 못했습니다.", null));
            return Done();
        }

        public static ApiHandle CreateWorld(string nickname, WorldCreateOptions opts, Action<MeResult> onOk, Action<ApiError> onError)
        {
            if (!NetMode.IsOffline)
                return Api.SetNickname(nickname, opts, _ => Api.FetchMe(onOk, onError), onError);
            // Offline, a fresh save starts at day 0 with a new seed, and the result is read back
            // through FetchActive.
            var dto = new SaveDto { WorldSeed = NewSeed(), Days = 0 }.EnsureShape();
            if (!LocalStore.NewCharacter(nickname, dto, out string err)) { onError?.Invoke(new ApiError(ApiErrorKind.BadRequest, 0, err ?? "월드를 만들지 못했습니다.", null)); return Done(); }
            return FetchActive(onOk, onError);
        }

        /// <summary>
        /// Next's upper bound is exclusive, so the seed falls in 1 to 2000000000 and is never 0,
        /// the value SaveService.Ensure treats as having no seed.
        /// </summary>
        static int NewSeed() { var r = new System.Random(); return 1 + r.Next(0, 2000000000); }
        /// <summary>
        /// A handle that is already complete, returned by the synchronous offline paths.
        /// </summary>
        static ApiHandle Done() => new ApiHandle { IsDone = true };
    }
}
