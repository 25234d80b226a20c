/*
 * Root component of a level scene that holds the spawn point, arms the kill box, and ends the
 * level on a key press or when its timer runs out.
 */
using Gashappon.General;
using UnityEngine;

namespace Gashappon.InGame
{
    public class Level : MonoBehaviour
    {
        public LevelData Data;
        public Transform SpawnPoint;

        [SerializeField]
        private KillBox _killBox;

        private float _timeout;

        private void Start()
        {
            // Requires Game.GameMode to be set before this scene's objects start.
            _killBox.SetupAction(Game.GameMode.LevelFallout);
            // Deadline in game time: a level started at Time.time 12 with Data.Timer 60 times out
            // after 72.
            _timeout = Time.time + Data.Timer;
        }

        private void Update()
        {
            // The level ends once, while its scene unloads over the next frames
            if (Input.GetKeyDown(KeyCode.C))
            {
                enabled = false;
                Game.GameMode.LevelComplete();
            }
            else if (Time.time > _timeout)
            {
                enabled = false;
                Game.GameMode.LevelTimeout();
            }
        }
    }
}
