/*
 * Player input settings, saved as JSON in the persistent data folder, with a default taken from an
 * asset in Resources.
 */
using System;
using System.IO;
using UnityEngine;

namespace Gashappon.General
{
    [Serializable]
    public class InputConfig
    {
        public InputService.ControlTypes Controls;
        public float CameraSensitivity = .75f;

        private static string _configName = "Input.cfg";
        private static string _defaultConfig = "DefaultInputConfig";

        public static InputConfig LoadConfig()
        {
            var savedFile = Path.Combine(Application.persistentDataPath, _configName);
            // Outside the editor, a saved file takes precedence. In the editor the default asset
            // is always used, even though SaveChanges still writes the file.
            if (File.Exists(savedFile) && !Application.isEditor)
                return JsonUtility.FromJson<InputConfig>(File.ReadAllText(savedFile));
            return Resources.Load<InputConfigObject>(_defaultConfig).Config;
        }

        public void SaveChanges()
        {
            File.WriteAllText(Path.Combine(Application.persistentDataPath, _configName),
                JsonUtility.ToJson(this));
        }
    }
}
