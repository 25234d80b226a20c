/*
 * Holds per-level settings as a ScriptableObject asset that can be created from the Unity asset
 * menu.
 */
using UnityEngine;

namespace Gashappon.General
{
	[CreateAssetMenu(fileName = "EmptyLevelData", menuName = "GARBERA/Assets/LevelData")]
	public class LevelData : ScriptableObject
	{
		public float Timer;
	}
}
