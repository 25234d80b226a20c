/*
 * Pushes the ball Rigidbody from move input along the camera arm's flattened forward and right
 * directions; at high speed it steers the ball instead of accelerating it.
 */
using Gashappon.General;
using UnityEngine;

namespace Gashappon.Player
{
    [RequireComponent(typeof(Rigidbody))]
    public class PlayerMovement : MonoBehaviour
    {
        public const float FALL_MAGNITUDE = 7f;

        [SerializeField]
        private float _maxForce = 1f;

        private InputService _inputService;
        private Transform _playerCamTransform;

        public Rigidbody BallBody { get; private set; }

        /// <summary>
        /// Must be called before the first FixedUpdate, which reads the camera arm.
        /// </summary>
        public PlayerMovement Initialize(PlayerCamera playerCam)
        {
            _playerCamTransform = playerCam.armTransform;
            return this;
        }

        private void Awake()
        {
            BallBody = GetComponent<Rigidbody>();
            _inputService = Game.GetService<InputService>();
        }

        private void FixedUpdate()
        {
            Vector3 zFrontPushDir = new Vector3(_playerCamTransform.forward.x, 0f, _playerCamTransform.forward.z) *
                                    _inputService.GetVerticalMove() * _maxForce;
            Vector3 xSidePushDir = new Vector3(_playerCamTransform.right.x, 0f, _playerCamTransform.right.z) *
                                   _inputService.GetHorizontalMove() * _maxForce;

            Vector3 forcePushDir = zFrontPushDir + xSidePushDir;

            // At speed 7 or more, the speed is held and only the direction bends. Example:
            // velocity (8,0,0) with a push along +Z and a 0.02 s fixed step becomes about (7.998,
            // 0, 0.16). With no input the push normalizes to zero, and the velocity is unchanged.
            if (BallBody.velocity.magnitude < FALL_MAGNITUDE) {
                BallBody.AddForce(forcePushDir);
            } else {
                // Preserve magnitude of velocity, but apply movement chanes
                var prevVelocRaw = BallBody.velocity;
                var prevVAmount = prevVelocRaw.magnitude;

                var prevVelocDir = prevVelocRaw.normalized;
                var forceDir = forcePushDir.normalized * Time.deltaTime;

                var sum = prevVelocDir + forceDir;

                var newVelocRaw = sum.normalized * prevVAmount;
                // Vertical velocity is kept from before, so steering never alters falling speed.
                BallBody.velocity = new Vector3(newVelocRaw.x, BallBody.velocity.y, newVelocRaw.z);
            }
        }
    }
}
