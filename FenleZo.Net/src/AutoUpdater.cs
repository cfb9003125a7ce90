/*
 * Checks a remote JSON manifest for a newer build and, on the Windows player, downloads, verifies
 * and extracts it. It then starts a batch script that copies the new files over the install folder
 * and relaunches the game. Bootstrap creates one persistent instance after the first scene loads,
 * and Start runs the check unless -noupdate is passed. Progress moves through the St states:
 * CheckRoutine ends in UpdateAvailable, the OnGUI button calls BeginDownload, and DownloadRoutine
 * ends in ReadyToInstall, the only state from which InstallAndRestart acts. Fail is the shared
 * exit that moves any stage to Failed with its detail text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;
using FenleZo.Sim;

namespace FenleZo.Net
{
    public sealed class AutoUpdater : MonoBehaviour
    {
        public const string MANIFEST_URL = "https://game-downloads.example/downloads/unity-latest.json";
        const string EXE_NAME = "FenleZo.exe";

        const int TIMEOUT_MANIFEST_SEC = 10;
        /// <summary>
        /// The download is aborted after this many seconds with no new bytes. The 900-second cap
        /// below is separate and runs from the start of the transfer regardless of progress.
        /// </summary>
        const float DL_STALL_TIMEOUT_SEC = 30f;
        const float DL_MAX_TOTAL_SEC = 900f;

        /// <summary>
        /// Set once by Bootstrap; the instance lives on a DontDestroyOnLoad object, so it survives
        /// scene changes.
        /// </summary>
        public static AutoUpdater I { get; private set; }

        /// <summary>
        /// This is the local side that IsNewer compares against the manifest's version string.
        /// </summary>
        public static string CurrentVersion => UnityEngine.Application.version;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap()
        {
            // Prevents a second updater object if this runs again while the first instance still
            // exists.
            if (I != null) return;
            var go = new GameObject("AutoUpdater");
            UnityEngine.Object.DontDestroyOnLoad(go);
            I = go.AddComponent<AutoUpdater>();
        }

        /// <summary>
        /// State shared between the coroutines, which write it, and OnGUI, which reads it every GUI
        /// event. _mf and _stagedDir carry results from one stage to the next.
        /// </summary>
        St _st = St.Idle;
        string _msg = "";
        float _progress;
        ulong _dlBytes;
        UpdateManifest _mf;
        string _stagedDir;
        string _err;

        void Start()
        {
            foreach (var a in System.Environment.GetCommandLineArgs())
                if (string.Equals(a, "-noupdate", StringComparison.OrdinalIgnoreCase))
                {
                    _st = St.Disabled; _msg = "자동 업데이트 비활성(-noupdate)";
                    return;
                }

            StartCoroutine(CheckRoutine());
        }

        IEnumerator CheckRoutine()
        {
            _st = St.Checking; _msg = "업데이트 확인 중…";
            // Adding the current tick as a query parameter makes each check's URL distinct, so a
            // cached copy of the manifest is not reused.
            string url = MANIFEST_URL + "?t=" + DateTime.UtcNow.Ticks;
            using (var req = UnityWebRequest.Get(url))
            {
                req.timeout = TIMEOUT_MANIFEST_SEC;
                yield return req.SendWebRequest();

                if (req.result != UnityWebRequest.Result.Success)
                {
                    _st = St.Failed; _err = req.error; _msg = "업데이트 확인 실패(오프라인일 수 있음)";
                    UnityEngine.Debug.LogWarning("[AutoUpdater] 매니페스트 조회 실패: " + req.error);
                    yield break;
                }

                try
                {
                    // A parse exception leaves _mf null, which the check below reports as a format
                    // error rather than crashing the coroutine.
                    _mf = UnityEngine.JsonUtility.FromJson<UpdateManifest>(req.downloadHandler.text);
                }
                catch (Exception e)
                {
                    _mf = null;
                    UnityEngine.Debug.LogWarning("[AutoUpdater] 매니페스트 파싱 실패: " + e.Message);
                }
            }

            // Only version and file are required. url, size, sha256, root and notes are optional,
            // and each has a fallback or is skipped later.
            if (_mf == null || string.IsNullOrEmpty(_mf.version) || string.IsNullOrEmpty(_mf.file))
            {
                _st = St.Failed; _msg = "매니페스트 형식 오류"; yield break;
            }

            // An update is offered only when the server version compares strictly greater. Equal
            // or older ends in UpToDate, which hides the panel.
            if (!IsNewer(_mf.version, CurrentVersion))
            {
                _st = St.UpToDate; _msg = "최신 버전 (" + CurrentVersion + ")";
                UnityEngine.Debug.Log("[AutoUpdater] 최신 상태: 로컬 " + CurrentVersion + " / 서버 " + _mf.version);
                yield break;
            }

            UnityEngine.Debug.Log("[AutoUpdater] 새 버전 발견: " + CurrentVersion + " → " + _mf.version);

            // Other platforms end in Disabled, which OnGUI treats like UpToDate and does not draw.
            if (Application.platform != RuntimePlatform.WindowsPlayer)
            {
                _st = St.Disabled; _msg = "새 버전 " + _mf.version + " 있음 — 이 플랫폼용 배포는 아직 없습니다";
                UnityEngine.Debug.Log("[AutoUpdater] 이 플랫폼(" + Application.platform + ")용 산출물이 없어 업데이트를 건너뛴다");
                yield break;
            }

            _st = St.UpdateAvailable;
            _msg = "새 버전 " + _mf.version + " 있음";
        }

        public void BeginDownload()
        {
            // Calls from any other state are ignored. DownloadRoutine switches to Downloading
            // before its first yield, so a second click cannot start a parallel download.
            if (_st != St.UpdateAvailable || _mf == null) return;
            StartCoroutine(DownloadRoutine());
        }

        IEnumerator DownloadRoutine()
        {
            // A url in the manifest takes precedence; otherwise the file name is appended to the
            // fixed download folder.
            string url = !string.IsNullOrEmpty(_mf.url)
                ? _mf.url
                : "https://game-downloads.example/downloads/" + _mf.file;

            string tmpRoot = Path.Combine(UnityEngine.Application.temporaryCachePath, "rf_update");
            string zipPath = Path.Combine(tmpRoot, _mf.file);
            try
            {
                // Clears any previous staging folder so leftovers from an earlier attempt cannot
                // mix into this archive or its extraction.
                if (Directory.Exists(tmpRoot)) Directory.Delete(tmpRoot, true);
                Directory.CreateDirectory(tmpRoot);
            }
            catch (Exception e)
            {
                Fail("임시 폴더 생성 실패: " + e.Message);
                yield break;
            }

            _st = St.Downloading; _progress = 0f;
            _msg = "새 버전 " + _mf.version + " 다운로드 중…";
            UnityEngine.Debug.Log($"[AutoUpdater] 다운로드 시작 {url} → {zipPath} (기대 {_mf.size} bytes)");

            using (var req = UnityWebRequest.Get(url))
            {
                // Streams the body straight to disk instead of memory. removeFileOnAbort deletes
                // the partial file when the stall or total timeout aborts the request.
                var handler = new DownloadHandlerFile(zipPath) { removeFileOnAbort = true };
                req.downloadHandler = handler;
                var op = req.SendWebRequest();

                ulong lastBytes = 0;
                float lastMoveT = Time.realtimeSinceStartup;
                float startT = Time.realtimeSinceStartup;
                while (!op.isDone)
                {
                    ulong b = req.downloadedBytes;
                    _dlBytes = b;
                    // For example, with a manifest size of 200,000,000 bytes and 50,000,000
                    // received, progress is 0.25. Without a size it stays 0 and the bar shows
                    // empty.
                    _progress = _mf.size > 0 ? Mathf.Clamp01((float)((double)b / _mf.size)) : 0f;

                    float now = Time.realtimeSinceStartup;
                    // Any growth in received bytes resets the stall timer, so only a count that
                    // stays flat for more than 30 seconds trips the abort.
                    if (b > lastBytes) { lastBytes = b; lastMoveT = now; }
                    else if (now - lastMoveT > DL_STALL_TIMEOUT_SEC)
                    {
                        req.Abort();
                        // b / 1024 / 1024 is integer division, so the message shows whole
                        // megabytes rounded down.
                        Fail($"다운로드가 {DL_STALL_TIMEOUT_SEC:0}초간 멈췄습니다 (받은 양 {b / 1024 / 1024}MB). 네트워크를 확인하거나 사이트에서 직접 받아주세요.");
                        yield break;
                    }
                    if (now - startT > DL_MAX_TOTAL_SEC)
                    {
                        req.Abort();
                        Fail("다운로드 시간이 너무 오래 걸려 중단했습니다. 사이트에서 직접 받아주세요.");
                        yield break;
                    }
                    // Polls once per frame instead of yielding the operation, so both timeouts can
                    // be checked while the transfer runs.
                    yield return null;
                }

                // Reached once the request finishes; HTTP error statuses and connection failures
                // both land here.
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Fail($"다운로드 실패: {req.error} (HTTP {req.responseCode})");
                    yield break;
                }
                _dlBytes = req.downloadedBytes;
                UnityEngine.Debug.Log($"[AutoUpdater] 다운로드 완료 {_dlBytes} bytes, HTTP {req.responseCode}");
            }

            _st = St.Verifying; _msg = "무결성 검증 중…";
            // Yielding one frame lets the panel show the verifying message before hashing blocks
            // the main thread.
            yield return null;

            try
            {
                var fi = new FileInfo(zipPath);
                // The size check is skipped when the manifest size is 0, and the hash check when
                // sha256 is empty, so a manifest with neither is accepted unverified.
                if (_mf.size > 0 && fi.Length != _mf.size)
                {
                    Fail($"크기 불일치 (기대 {_mf.size}, 실제 {fi.Length})");
                    yield break;
                }
                if (!string.IsNullOrEmpty(_mf.sha256))
                {
                    string actual = Sha256Hex(zipPath);
                    // Sha256Hex produces lowercase hex, so the expected value is trimmed and
                    // lowercased before the ordinal comparison.
                    string want = _mf.sha256.Trim().ToLowerInvariant();
                    if (!string.Equals(actual, want, StringComparison.Ordinal))
                    {
                        Fail("체크섬 불일치 — 파일이 손상되었거나 변조되었습니다");
                        yield break;
                    }
                }
            }
            catch (Exception e)
            {
                Fail("검증 실패: " + e.Message);
                yield break;
            }

            _msg = "압축 해제 중…";
            yield return null;

            string extractDir = Path.Combine(tmpRoot, "extract");
            try
            {
                Directory.CreateDirectory(extractDir);
                ExtractZip(zipPath, extractDir);
            }
            catch (Exception e)
            {
                Fail("압축 해제 실패: " + e.Message);
                yield break;
            }

            // root names a folder inside the archive that holds the game files; without it, the
            // archive's top level is what gets copied.
            string stagedDir = string.IsNullOrEmpty(_mf.root)
                ? extractDir
                : Path.Combine(extractDir, _mf.root);

            // This is the last gate before installing is offered. The staged folder must contain
            // the game executable that the install script relaunches.
            if (!File.Exists(Path.Combine(stagedDir, EXE_NAME)))
            {
                Fail("압축 안에서 FenleZo.exe 를 찾지 못했습니다");
                yield break;
            }

            _stagedDir = stagedDir;
            _st = St.ReadyToInstall;
            _msg = "새 버전 " + _mf.version + " 준비 완료";
            UnityEngine.Debug.Log("[AutoUpdater] 준비 완료 → " + _stagedDir);
        }

        public void InstallAndRestart()
        {
            // Acts only after DownloadRoutine succeeded, since that is the only place _stagedDir
            // is set.
            if (_st != St.ReadyToInstall || string.IsNullOrEmpty(_stagedDir)) return;
            try
            {
                // The parent of the player's data folder is used as the install folder. robocopy
                // overwrites it and the executable is restarted from it.
                string installDir = Path.GetDirectoryName(UnityEngine.Application.dataPath);
                // The tick suffix gives each script its own file name in the system temp folder.
                string batPath = Path.Combine(Path.GetTempPath(), "rf_update_" + DateTime.UtcNow.Ticks + ".bat");
                int myPid = Process.GetCurrentProcess().Id;

                var sb = new StringBuilder();
                sb.AppendLine("@echo off");
                // Switches the console to the UTF-8 code page to match the encoding the script is
                // written in.
                sb.AppendLine("chcp 65001 >nul");
                sb.AppendLine("echo FenleZo 업데이트를 적용하는 중입니다...");
                // Checks once a second whether this game's PID is still listed, so copying starts
                // only after the game process has exited and released its files.
                sb.AppendLine(":waitloop");
                sb.AppendLine("timeout /t 1 /nobreak >nul");
                sb.AppendLine($"tasklist /FI \"PID eq {myPid}\" 2>nul | find \"{myPid}\" >nul");
                // find returns errorlevel 0 while the PID is still present; "if not errorlevel 1"
                // means below 1, so the loop repeats.
                sb.AppendLine("if not errorlevel 1 goto waitloop");
                // /E includes subfolders, and /IS /IT copy files even when they look identical or
                // only slightly changed. /R:3 /W:1 retry three times one second apart; the
                // remaining switches suppress the log output.
                sb.AppendLine("robocopy \"" + BatchEscape(_stagedDir) + "\" \"" + BatchEscape(installDir) + "\" /E /IS /IT /R:3 /W:1 /NFL /NDL /NJH /NJS >nul");
                // robocopy exit codes of 8 and above indicate failure; lower codes only describe
                // what was copied. After the pause the script still relaunches the game.
                sb.AppendLine("if errorlevel 8 (");
                sb.AppendLine("  echo 업데이트 적용에 실패했습니다. 사이트에서 최신 버전을 직접 받아주세요.");
                sb.AppendLine("  pause");
                sb.AppendLine(")");
                sb.AppendLine("start \"\" \"" + BatchEscape(Path.Combine(installDir, EXE_NAME)) + "\"");
                sb.AppendLine("rmdir /S /Q \"" + BatchEscape(Path.Combine(UnityEngine.Application.temporaryCachePath, "rf_update")) + "\" 2>nul");
                // The script deletes its own file as its last step. The (goto) form ends batch
                // processing first, so cmd does not try to read further from the deleted file.
                sb.AppendLine("(goto) 2>nul & del \"%~f0\"");

                // Written without a byte order mark, so "@echo off" is the first bytes cmd reads.
                File.WriteAllText(batPath, sb.ToString(), new UTF8Encoding(false));

                var psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/c \"" + batPath + "\"",
                    UseShellExecute = true,
                    CreateNoWindow = false,
                    WindowStyle = ProcessWindowStyle.Minimized,
                };
                // The script is started before Quit; its wait loop covers the time the game takes
                // to exit.
                Process.Start(psi);
                UnityEngine.Debug.Log("[AutoUpdater] 교체 스크립트 시작 — 게임 종료");
                UnityEngine.Application.Quit();
            }
            catch (Exception e)
            {
                // If writing or launching the script throws, the game keeps running and the panel
                // shows the failure.
                Fail("설치 시작 실패: " + e.Message);
            }
        }

        /// <summary>
        /// _err holds the detail shown in the failure panel, and _msg the short heading above it.
        /// </summary>
        void Fail(string m)
        {
            _st = St.Failed; _err = m; _msg = "업데이트 실패";
            UnityEngine.Debug.LogWarning("[AutoUpdater] " + m);
        }

        static string BatchEscape(string s)
        {
            // Doubles percent signs so cmd does not treat path text as variable expansion. Other
            // characters pass through unchanged, and null becomes an empty string.
            return s == null ? "" : s.Replace("%", "%%");
        }

        /// <summary>
        /// Hashes the whole file as a stream and writes each byte as two lowercase hex digits,
        /// giving a 64-character string.
        /// </summary>
        static string Sha256Hex(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
            {
                byte[] h = sha.ComputeHash(fs);
                var sb = new StringBuilder(h.Length * 2);
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        static void ExtractZip(string zipPath, string destDir)
        {
            using (var fs = File.OpenRead(zipPath))
            using (var z = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Read))
            {
                string destFull = Path.GetFullPath(destDir);
                foreach (var ent in z.Entries)
                {
                    // GetFullPath collapses ".." segments, so the prefix check below compares the
                    // entry's real target against the extraction folder.
                    string outPath = Path.GetFullPath(Path.Combine(destDir, ent.FullName));
                    if (!outPath.StartsWith(destFull, StringComparison.Ordinal))
                        throw new IOException("아카이브에 잘못된 경로가 있습니다: " + ent.FullName);

                    // An entry with an empty Name is a directory entry whose FullName ends in a
                    // separator, so only the folder is created.
                    if (string.IsNullOrEmpty(ent.Name))
                    {
                        Directory.CreateDirectory(outPath);
                        continue;
                    }
                    // Parent folders are created for every file because archives need not contain
                    // separate directory entries; File.Create overwrites an existing file.
                    Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                    using (var inS = ent.Open())
                    using (var outS = File.Create(outPath))
                        inS.CopyTo(outS);
                }
            }
        }

        public static bool IsNewer(string remote, string local)
        {
            if (string.IsNullOrEmpty(remote)) return false;
            if (string.IsNullOrEmpty(local)) return true;
            int[] r = ParseVer(remote), l = ParseVer(local);
            if (r == null || l == null)
                return !string.Equals(remote, local, StringComparison.Ordinal);
            for (int i = 0; i < 4; i++)
            {
                int a = i < r.Length ? r[i] : 0;
                int b = i < l.Length ? l[i] : 0;
                if (a != b) return a > b;
            }
            return false;
        }

        /// <summary>
        /// Example: "1.4.0-beta" gives [1, 4, 0] because text after '-' or '+' in a part is
        /// dropped. "1.4.x" returns null because "x" is not an integer.
        /// </summary>
        static int[] ParseVer(string s)
        {
            var parts = s.Trim().Split('.');
            var o = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                string p = parts[i];
                int cut = p.IndexOfAny(new[] { '-', '+' });
                if (cut >= 0) p = p.Substring(0, cut);
                if (!int.TryParse(p, out o[i])) return null;
            }
            return o;
        }

        /// <summary>
        /// Idle, UpToDate and Disabled draw nothing, so setting _st to UpToDate is how every button
        /// dismisses the panel.
        /// </summary>
        void OnGUI()
        {
            if (_st == St.Idle || _st == St.UpToDate || _st == St.Disabled) return;

            float w = 420f, h = 78f;
            // Anchors the 420×78 box to the bottom-left corner with a 12-pixel margin.
            float x = 12f, y = Screen.height - h - 12f;
            Rect box = new Rect(x, y, w, h);
            // A tinted white texture serves as the translucent black background. The colour is
            // reset afterwards so the labels and buttons are drawn untinted.
            GUI.color = new Color(0f, 0f, 0f, 0.72f);
            GUI.DrawTexture(box, Texture2D.whiteTexture);
            GUI.color = Color.white;

            var style = new GUIStyle(GUI.skin.label) { fontSize = 14, alignment = TextAnchor.MiddleLeft, wordWrap = true };
            style.normal.textColor = new Color(0.91f, 0.93f, 0.90f);

            GUI.Label(new Rect(x + 12, y + 8, w - 24, 20), _msg, style);

            if (_st == St.UpdateAvailable)
            {
                // 1048576 is the number of bytes in a mebibyte. With no size in the manifest the
                // button shows no figure.
                float mb = _mf != null && _mf.size > 0 ? _mf.size / 1048576f : 0f;
                string sizeTxt = mb > 0 ? $"받기 ({mb:0} MB)" : "받기";
                if (GUI.Button(new Rect(x + 12, y + 44, 180, 24), sizeTxt))
                    BeginDownload();
                // Dismissing for this session sticks because CheckRoutine runs only from Start,
                // which runs once for the persistent instance.
                if (GUI.Button(new Rect(x + 200, y + 44, 100, 24), "나중에"))
                    _st = St.UpToDate;
            }
            else if (_st == St.Downloading)
            {
                Rect bar = new Rect(x + 12, y + 34, w - 24, 10);
                GUI.color = new Color(1f, 1f, 1f, 0.18f);
                GUI.DrawTexture(bar, Texture2D.whiteTexture);
                GUI.color = new Color(1f, 0.68f, 0.35f, 0.95f);
                // The fill width is the bar width times the clamped progress, so 0.25 fills a
                // quarter of the track.
                GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * Mathf.Clamp01(_progress), bar.height), Texture2D.whiteTexture);
                GUI.color = Color.white;
                string mb = _mf != null && _mf.size > 0
                    ? $"{_dlBytes / 1048576f:0.0} / {_mf.size / 1048576f:0.0} MB"
                    : $"{_dlBytes / 1048576f:0.0} MB";
                GUI.Label(new Rect(x + 12, y + 48, w - 24, 20), $"{Mathf.RoundToInt(_progress * 100)}%   {mb}", style);
            }
            else if (_st == St.ReadyToInstall)
            {
                if (!string.IsNullOrEmpty(_mf?.notes))
                    GUI.Label(new Rect(x + 12, y + 28, w - 24, 20), _mf.notes, style);
                if (GUI.Button(new Rect(x + 12, y + 48, 180, 22), "지금 업데이트 (재시작)"))
                    InstallAndRestart();
                if (GUI.Button(new Rect(x + 200, y + 48, 100, 22), "나중에"))
                {
                    _st = St.UpToDate; // 이번 세션엔 다시 안 묻는다
                    return;
                }
            }
            else if (_st == St.Failed)
            {
                // Shows _err, the detailed text set by Fail or by a failed manifest request.
                GUI.Label(new Rect(x + 12, y + 30, w - 24, 40), _err ?? "", style);
                if (GUI.Button(new Rect(x + 12, y + 50, 80, 22), "닫기")) _st = St.UpToDate;
                // Offers a manual download page as the fallback when the automatic path fails.
                if (GUI.Button(new Rect(x + 100, y + 50, 150, 22), "브라우저에서 받기"))
                    UnityEngine.Application.OpenURL("https://game-downloads.example/download/win");
            }
        }

        /// <summary>
        /// The order of these states has no meaning; transitions are set explicitly by the
        /// coroutines, the buttons and Fail.
        /// </summary>
        enum St { Idle, Checking, UpToDate, UpdateAvailable, Downloading, Verifying, ReadyToInstall, Failed, Disabled }
    }
}
