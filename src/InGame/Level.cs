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
            _killBox.SetupAction(Game.GameMode.LevelFallout);
            _timeout = Time.time + Data.Timer;
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.C))
            {
                Game.GameMode.LevelComplete();
            }

            if (Time.time > _timeout)
            {
                Game.GameMode.LevelTimeout();
            }
        }
    }
}
