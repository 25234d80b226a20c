/*
 * Describes a game mode that sets up player movement and camera, starts, handles level complete,
 * fallout or timeout, and ends.
 */
using Gashappon.Player;

namespace Gashappon.InGame
{
    public interface IGameMode
    {
        string CharacterId { get; set; }

        void SetupGameplay(PlayerMovement movement, PlayerCamera camera);

        void StartGame();
        void LevelComplete();
        void LevelFallout();
        void LevelTimeout();

        void EndGame();
    }
}
