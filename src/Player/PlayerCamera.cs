/*
 * Rotates the camera arm each frame toward a target made of a spin, driven by the camera axis, and
 * a tilt, driven by the move axes.
 */
using Gashappon.General;
using Gashappon.InGame;
using UnityEngine;

namespace Gashappon.Player
{
    public class PlayerCamera : MonoBehaviour
    {
        private float _camSpinProgress;

        [SerializeField]
        private Transform _arm;
        [SerializeField]
        private float _horizontalMaxRange;
        [SerializeField]
        private float _verticalMaxRange;
        [SerializeField]
        private float _rotationDampening = 1f;

        private InputService _inputService;

        public Transform armTransform => _arm;

        public PlayerCamera Initialize(PlayerMovement movement)
        {
            var followTransform = gameObject.AddComponent<FollowTransform>();
            // Follows the ball's position only; no rotation axis is copied, so the arm's rotation
            // stays under this class's control.
            followTransform.SetFollowTarget(movement.BallBody.transform);
            return this;
        }

        private void Start()
        {
            _inputService = Game.GetService<InputService>();
        }

        private void Update()
        {
            var axes = new Vector2(_inputService.GetHorizontalMove(), _inputService.GetVerticalMove());

            var angle = GetCameraSpin(_inputService.GetHorizontalCamera()) * GetCameraOrientation(axes);
            // Slerp by deltaTime times damping eases toward the target; at 60 fps with damping 1,
            // each frame covers about 1.7% of the remaining angle.
            _arm.transform.localRotation = Quaternion.Slerp(_arm.transform.localRotation, angle, Time.deltaTime * _rotationDampening);
        }

        private Quaternion GetCameraSpin(float cameraAxis)
        {
            // Progress stays between -1 and 1, with one unit equal to GameConstants.FULL_TURN.
            // Starting at 0.95, an axis of 0.75 over 0.1 s gives 1.025, which wraps to 0.025.
            _camSpinProgress = _camSpinProgress + (cameraAxis * Time.deltaTime);
            if (_camSpinProgress > 1f) {
                _camSpinProgress -= 1f;
            } else if (_camSpinProgress < -1f) {
                _camSpinProgress += 1f;
            }
            return Quaternion.Euler(0f, GameConstants.FULL_TURN * _camSpinProgress, 0f);
        }

        private Quaternion GetCameraOrientation(Vector2 moveAxes)
        {
            var right = moveAxes.x * _horizontalMaxRange;

            // Forward input pitches the arm by up to _verticalMaxRange degrees, negative around X,
            // and sideways input rolls it by up to _horizontalMaxRange.
            return Quaternion.Euler(-moveAxes.y * _verticalMaxRange, 0f, right);
        }
    }
}
