using UnityEngine;

namespace Gashappon.General
{
    /// <summary>
    /// This object is only there so we can save a default coniguration we can later edit
    /// </summary>
    [CreateAssetMenu(fileName = "DefaultInputConfig", menuName = "GARBERA/Inputs/Config")]
    public class InputConfigObject : ScriptableObject
    {
        /// <summary>
        /// Default settings, loaded by InputConfig.LoadConfig through Resources.
        /// </summary>
        public InputConfig Config;
    }
}
