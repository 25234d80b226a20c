/*
 * Visual character that follows the movement ball, drives the Speed and Falling animator
 * parameters from the ball's velocity, and turns to face its horizontal motion.
 */
using UnityEngine;

namespace Gashappon.Player
{
    public class PlayerCharacter : MonoBehaviour
    {
        [SerializeField]
        private float _rotationDampening = 1f;

        private Rigidbody _ball;
        private Animator _animator;

        /// <summary>
        /// Must run before the first LateUpdate, which reads the ball's velocity.
        /// </summary>
        public PlayerCharacter Initialize(PlayerMovement movement)
        {
            _ball = movement.BallBody;
            var followTransform = gameObject.AddComponent<FollowTransform>();
            followTransform.SetFollowTarget(movement.BallBody.transform);
            return this;
        }

        private void Awake()
        {
            _animator = GetComponentInChildren<Animator>();
        }

        private void LateUpdate()
        {
            _animator.SetFloat("Speed", _ball.velocity.magnitude);

            _animator.SetBool("Falling", Mathf.Abs(_ball.velocity.y) > PlayerMovement.FALL_MAGNITUDE);

            var angle = new Vector3(_ball.velocity.x, 0f, _ball.velocity.z);
            // A still ball gives a zero vector, which LookRotation cannot turn into a heading, so
            // the character keeps its current facing.
            if (angle != Vector3.zero) {
                var lookRotation = Quaternion.LookRotation(angle);
                transform.rotation = Quaternion.Slerp(transform.rotation, lookRotation, Time.deltaTime * _rotationDampening);
            }
        }
    }
}
