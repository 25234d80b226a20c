using UnityEngine;

namespace Gashappon.General
{
    /// <summary>
    /// Base for all indexed assets. BundleId is both the bundle's file name and the database key.
    /// </summary>
    public class AssetMetadata : ScriptableObject
    {
        public string BundleId;
        public string Name;
    }

    [CreateAssetMenu(fileName = "EmptyCharacterMetadata", menuName = "GARBERA/Assets/CharacterMetadata")]
    public class CharacterMetadata : AssetMetadata
    {
        // For now, dummy class to expand on AssetMetadata
    }
}
