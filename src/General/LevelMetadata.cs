/*
 * Level bundle metadata that names the world bundle which must load alongside the level.
 */
using Gashappon.InGame;
using UnityEngine;

namespace Gashappon.General
{
    /// <summary>
    /// Asset containing level info
    /// </summary>
    [CreateAssetMenu(fileName = "EmptyLeveltMetadata", menuName = "GARBERA/Assets/LevelMetadata")]
    public class LevelMetadata : AssetMetadata
    {
        /// <summary>
        /// A BundleId key in the Worlds asset database.
        /// </summary>
        public string WorldIdToLoad;
    }
}
