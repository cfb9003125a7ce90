using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace FenleZo.Tests
{
    /// <summary>
    /// Runs stubs/UnityPlayer (UnityPlayer.dll, copied beside the tests by its ProjectReference) as its
    /// own process on a short script, as the README starts it, and reads what it printed.
    /// </summary>
    public class PlayerTests : IDisposable
    {
        readonly string _data = Path.Combine(Path.GetTempPath(), "fz-player-" + Guid.NewGuid().ToString("N"));

        public void Dispose() { try { Directory.Delete(_data, true); } catch (IOException) { } }

        static string PlayerDll => Path.Combine(AppContext.BaseDirectory, "UnityPlayer.dll");

        (int code, string output) RunPlayer(string script, params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                StandardOutputEncoding = Encoding.UTF8,
                StandardInputEncoding = new UTF8Encoding(false),
            };
            psi.ArgumentList.Add(PlayerDll);
            foreach (string a in args) psi.ArgumentList.Add(a);
            psi.Environment["FENLEZO_DATA"] = _data;
            using var p = Process.Start(psi);
            var err = p.StandardError.ReadToEndAsync();
            var outp = p.StandardOutput.ReadToEndAsync();
            p.StandardInput.Write(script);
            p.StandardInput.Close();
            if (!p.WaitForExit(120_000)) { p.Kill(true); throw new TimeoutException("the player did not end:\n" + outp.Result); }
            return (p.ExitCode, outp.Result + err.Result);
        }

        [Fact]
        public void Player_BootsTheBuiltParts_AnswersUi_AndQuitsWithZero()
        {
            var (code, output) = RunPlayer("wait 3\nui\nquit\nwait 5\n");

            Assert.Equal(0, code);
            Assert.Contains("[Player] assemblies: ", output);
            Assert.Contains("FenleZo.Core", output);
            Assert.Contains("> ui", output);
            // quit ends the run: later lines are not read.
            Assert.DoesNotContain("> wait 5", output);
            // One frame after start-up, then wait 3.
            Assert.Contains("[Player] exit after frame 4", output);
        }

        [Fact]
        public void Player_ReportsBadCommands_AndRunsOnToTheEndOfInput()
        {
            var (code, output) = RunPlayer("jump\nkey nosuchkey\nclick nothing-has-this-text\nkey escape\n");

            Assert.Equal(0, code);
            Assert.Contains("[Player] unknown command 'jump'", output);
            Assert.Contains("[Player] unknown key 'nosuchkey'", output);
            Assert.Contains("[Player] no visible, enabled element with text \"nothing-has-this-text\"", output);
            // key escape runs two frames (down, up); end of input runs 10 more after the first.
            Assert.Contains("[Player] exit after frame 13", output);
        }

        [Fact]
        public void Player_ShowsTheMainMenu_AndClickWalksFromLoginToTheFrontScreen()
        {
            var (code, output) = RunPlayer("wait 5\nui\nclick 오프라인으로 하기\nui\nquit\n");

            Assert.Equal(0, code);
            string[] parts = output.Split("> click 오프라인으로 하기");
            Assert.Equal(2, parts.Length);
            // A fresh data folder means a first run: the login screen, with its offline choice.
            Assert.Contains("Button \"오프라인으로 하기\"", parts[0]);
            Assert.DoesNotContain("Button \"시작하기\"", parts[0]);
            // After the click the front screen replaces it.
            Assert.Contains("Button \"시작하기\"", parts[1]);
            Assert.DoesNotContain("Button \"오프라인으로 하기\"", parts[1]);
        }

        [Fact]
        public void Player_WalksTheMenuOfflineIntoTheGameScene()
        {
            const string script =
                "wait 5\nclick 오프라인으로 하기\nclick 시작하기\nwait 5\n" +
                "type 탐신\nclick 이 캐릭터로 시작 →\n" +   // the look editor comes first
                "type 테스트월드\nclick 다음\nclick 다음\nui\nclick 월드 생성\nwait 10\nui\nquit\n";

            var (code, output) = RunPlayer(script);

            Assert.Equal(0, code);
            Assert.DoesNotContain("[Player] no visible", output);
            string[] parts = output.Split("> click 월드 생성");
            Assert.Equal(2, parts.Length);
            // The last step of a new world, then the game scene: loading it destroys the menu.
            Assert.Contains("Button \"월드 생성\"", parts[0]);
            Assert.Contains("FenleZoMainMenu", parts[0]);
            Assert.DoesNotContain("FenleZoMainMenu", parts[1]);
            // 10_Game's one GameObject holds GameRoot, which boots the world from the menu's entry.
            Assert.Contains("[GameRoot] 단계 2: 메뉴 인계 = 있음", parts[1]);
            Assert.Contains("[GameRoot] 부팅 완료", parts[1]);
        }
    }
}
