/*
 * Each LateUpdate, copies a target's local position onto this object and, for each chosen axis,
 * its world Euler rotation.
 */
using System;
using UnityEngine;

namespace Gashappon.Player
{
    public class FollowTransform : MonoBehaviour
    {
        [Flags]
        public enum CopyAxis
        {
            X = 1,
            Y = 2,
            Z = 4,
        }

        [SerializeField]
        private Transform _toFollow;
        [Space, Header("Rotation copy axis")]
        [SerializeField]
        private bool _x;
        [SerializeField]
        private bool _y;
        [SerializeField]
        private bool _z;

        public void SetFollowTarget(Transform target, CopyAxis rotationField = 0)
        {
            _toFollow = target;
            // Example: CopyAxis.X | CopyAxis.Z sets _x and _z and clears _y; the default of 0
            // copies no rotation.
            _x = (rotationField & CopyAxis.X) == CopyAxis.X;
            _y = (rotationField & CopyAxis.Y) == CopyAxis.Y;
            _z = (rotationField & CopyAxis.Z) == CopyAxis.Z;
        }

        private void LateUpdate()
        {
            // Local position is copied as is, so it matches the target's world position only when
            // both objects share the same parent space.
            transform.localPosition = _toFollow.localPosition;

            var newRot = transform.rotation.eulerAngles;
            if (_x) { newRot.x = _toFollow.rotation.eulerAngles.x; }
            if (_y) { newRot.y = _toFollow.rotation.eulerAngles.y; }
            if (_z) { newRot.z = _toFollow.rotation.eulerAngles.z; }
            // The rotation is rewritten only when a copied angle differs from the current one.
            if (newRot != transform.rotation.eulerAngles) {
                transform.rotation = Quaternion.Euler(newRot);
            }
        }
    }
}
