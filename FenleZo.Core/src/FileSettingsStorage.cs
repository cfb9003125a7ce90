using System;
using System.IO;

namespace FenleZo.Core
{
    // 설정 저장소 — 폴더 안의 settings.json 한 파일. GameRoot/MenuRoot 가 Application.persistentDataPath 로 만든다.
    public sealed class FileSettingsStorage : ISettingsStorage
    {
        const string FILE_NAME = "settings.json";

        readonly string _path;

        public FileSettingsStorage(string folder)
        {
            _path = Path.Combine(folder ?? "", FILE_NAME);
        }

        /// <summary>Null when there is no file yet or it cannot be read.</summary>
        public string Read()
        {
            try { return File.Exists(_path) ? File.ReadAllText(_path) : null; }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// Writes a temporary file and moves it over the old one, so a crash mid-write never
        /// leaves half a file.
        /// </summary>
        public void Write(string json)
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, json ?? "");
            File.Move(tmp, _path, true);
        }
    }
}
