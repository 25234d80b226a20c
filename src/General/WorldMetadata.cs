using UnityEngine;

namespace Gashappon.General
{
    /// <summary>
    /// Asset containing world info
    /// </summary>
    [CreateAssetMenu(fileName = "EmptyWorldMetadata", menuName = "GARBERA/Assets/WorldMetadata")]
    public class WorldMetadata : AssetMetadata
    {
    }
}
