/*
 * Trigger volume that calls a fallout action when the player's collider leaves it.
 */
using System;
using UnityEngine;

namespace Gashappon.InGame
{
    [RequireComponent(typeof(BoxCollider))]
    public class KillBox : MonoBehaviour
    {
        private Action _falloutAction;

        private const string PLAYER_TAG = "Player1";

        public void SetupAction(Action falloutAction)
        {
            _falloutAction = falloutAction;
        }

        /// <summary>
        /// Fires on exit, so the box encloses the playable area; only objects tagged Player1
        /// trigger the action.
        /// </summary>
        private void OnTriggerExit(Collider other)
        {
            if (_falloutAction == null) {
                Debug.LogError("[Killbox] No fallout action setup, cannot call it!");
                return;
            }

            if (other.gameObject.CompareTag(PLAYER_TAG)) {
                _falloutAction.Invoke();
            }
        }
    }
}
