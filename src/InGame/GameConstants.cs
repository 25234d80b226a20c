/*
 * Holds shared gameplay constants: one full turn in degrees and two speed values.
 */
namespace Gashappon.InGame
{
	static public class GameConstants
	{
		public const float FULL_TURN = 360f;
		public const float MAX_SPEED = 7f;
		public const float FALL_SPEED_THRESHOLD = 7f;
	}
}
