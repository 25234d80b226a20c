using UnityEngine;

namespace Gashappon.General
{
    /// <summary>
    /// This asset is generated in the build pipeline, usually located at the root of the game's assets
    /// </summary>
    [CreateAssetMenu(fileName = "EmptyAssetIndex", menuName = "GARBERA/Assets/Index")]
    public class AssetIndex : ScriptableObject
    {
        /// <summary>
        /// Entries should be AssetMetadata. The service skips any other entry when it builds its
        /// databases.
        /// </summary>
        public ScriptableObject[] Worlds;
        public ScriptableObject[] Levels;
        public ScriptableObject[] Characters;

        // Should not be needed but will leave it public for debug
        public int TotalBundleCount => Worlds.Length + Levels.Length + Characters.Length;

        /// <summary>
        /// Every AssetType value needs a case here, because the service asks for every value.
        /// Values not listed return null.
        /// </summary>
        public ScriptableObject[] GetAssetListOfType(AssetType type)
        {
            switch (type)
            {
                case AssetType.Worlds:
                    return Worlds;
                case AssetType.Levels:
                    return Levels;
                case AssetType.Characters:
                    return Characters;
                default:
                    return null;
            }
        }
    }
}
