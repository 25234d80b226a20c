/*
 * Scene component that builds a DebugGameMode from inspector values, registers it as Game.GameMode
 * and starts it when the scene starts.
 */
using Gashappon.General;
using Gashappon.Player;
using UnityEngine;

namespace Gashappon.InGame
{
    public class DebugGameStarter : MonoBehaviour
    {
        [Header("Debug bundles to use")]
        [SerializeField]
        private bool _alreadyInLevel;
        [SerializeField]
        private string _levelToLoad;
        [SerializeField]
        private string _characterToLoad;

        [Header("Gameplay elements to use")]
        [SerializeField]
        private PlayerMovement _movementPrefab;
        [SerializeField]
        private PlayerCamera _cameraPrefab;

        private void Start()
        {
            // With _alreadyInLevel set, the Level already in the open scene is reused and the
            // level bundle is never loaded.
            var gameMode = new DebugGameMode()
            {
                CharacterId = _characterToLoad,
                LevelId = _levelToLoad,
                CurrentLevel = _alreadyInLevel ? FindObjectOfType<Level>() : null,
            };
            gameMode.SetupGameplay(_movementPrefab, _cameraPrefab);
            // Registered before StartGame because Level.Start reads Game.GameMode.
            Game.GameMode = gameMode;

            Game.GameMode.StartGame();
        }
    }
}
