/*
 * Defines three asset kinds as enum values numbered zero to two.
 */
namespace Gashappon.General
{
	public enum AssetType
	{
		Worlds,
		Levels,
		Characters
	}
}
