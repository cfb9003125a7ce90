/*
 * Draws Save and Load buttons and moves character data between CharacterManager and a JSON file.
 * Save asks the manager for its current data and, if any, writes it with JsonUtility. Load reads
 * and parses the file, then passes the result to the manager to build the character. Neither
 * button does anything until the manager reports it is ready.
 */
using System;
using System.IO;
using UnityEngine;

namespace Beldato.PolyActors
{
    public class SaveSystem : MonoBehaviour
    {
        string GetDefalutPath()
        {
            // persistentDataPath is a per-application writable folder, so every save goes to the
            // same fixed file name there.
            return Path.Combine(Application.persistentDataPath, "Character.polyactor");
        }
        /// <summary>
        /// OnGUI can run several times a frame, but Button returns true only for the click event,
        /// so one click triggers one save or load.
        /// </summary>
        private void OnGUI()
        {
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Save", GUILayout.Height(40), GUILayout.Width(120)))
            {
                SaveCharacterFromCreatorToFile();
            }
            if (GUILayout.Button("Load", GUILayout.Height(40), GUILayout.Width(120)))
            {
                CreateCharacterFromFile();
            }
            GUILayout.EndHorizontal();
        }
        void CreateCharacterFromFile()
        {
            if (CharacterManager.IsReady)
            {
                var data = LoadCharacter();
                if(data == null)
                {
                    return;
                }
                CharacterManager.Instance.CreateCharacter(data);
            }
        }
        void SaveCharacterFromCreatorToFile()
        {
            if (CharacterManager.IsReady)
            {
                var data = CharacterManager.Instance.TryGetCurrentData();
                if(data != null)
                {
                    SaveCharacter(data);
                }
            }
        }
        /// <summary>
        /// An empty path falls back to the default file; File.CreateText replaces any existing file
        /// at that path.
        /// </summary>
        public void SaveCharacter(CharacterData characterData, String path = "")
        {
            if (path == "")
            {
                path = GetDefalutPath();
            }
            StreamWriter sr = File.CreateText(path);
            if (sr != null)
            {
                sr.Write(JsonUtility.ToJson(characterData));
                sr.Close();
            }
            else
            {
                Debug.LogError("Failed to save character at " + path + ".");
            }
        }

        /// <summary>
        /// Returns null after logging an error when the file is absent, which
        /// CreateCharacterFromFile treats as nothing to load.
        /// </summary>
        public CharacterData LoadCharacter(String path = "")
        {

            if (path == "")
            {
                path = GetDefalutPath();
            }

            String contents;
            if (File.Exists(path))
            {
                contents = File.ReadAllText(path);
            }
            else
            {
                Debug.LogError("File " + path + " not found!");
                return null;
            }

            // Fields missing from the JSON keep their default values.
            CharacterData data = JsonUtility.FromJson<CharacterData>(contents);

            return data;
        }
    }
}
