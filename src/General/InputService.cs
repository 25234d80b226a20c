/*
 * Reads movement and camera axes from Unity's input manager and picks keyboard or controller axis
 * names from the loaded InputConfig. Start must run before any read, because every axis property
 * dereferences the config.
 */
using UnityEngine;

namespace Gashappon.General
{
    public class InputService : IService
    {
        public enum ControlTypes
        {
            Controller = 0,
            Keyboard = 1,
        }

        private InputConfig _config;

        private const string AXIS_MOVE_HORIZONTAL = "Move-Horizontal";
        private const string AXIS_MOVE_VERTICAL = "Move-Vertical";
        private const string AXIS_CAM_HORIZONTAL = "Camera-Horizontal";
        private const string AXIS_MOVE_HORIZONTAL_KB = "Move-Horizontal-K";
        private const string AXIS_MOVE_VERTICAL_KB = "Move-Vertical-K";
        private const string AXIS_CAM_HORIZONTAL_KB = "Camera-Horizontal-K";

        /// <summary>
        /// Any ControlTypes value other than Keyboard falls back to the controller axis names.
        /// These names must exist in the input manager, or Input.GetAxis throws.
        /// </summary>
        private string HorizontalAxis => _config.Controls switch
        {
            ControlTypes.Controller => AXIS_MOVE_HORIZONTAL,
            ControlTypes.Keyboard => AXIS_MOVE_HORIZONTAL_KB,
            _ => AXIS_MOVE_HORIZONTAL,
        };

        private string VerticalAxis => _config.Controls switch
        {
            ControlTypes.Controller => AXIS_MOVE_VERTICAL,
            ControlTypes.Keyboard => AXIS_MOVE_VERTICAL_KB,
            _ => AXIS_MOVE_VERTICAL,
        };

        private string CameraAxis => _config.Controls switch
        {
            ControlTypes.Controller => AXIS_CAM_HORIZONTAL,
            ControlTypes.Keyboard => AXIS_CAM_HORIZONTAL_KB,
            _ => AXIS_CAM_HORIZONTAL,
        };

        public bool NeedsUpdate => false;

        public IService Start()
        {
            _config = InputConfig.LoadConfig();
            return this;
        }

        public void Update(float deltaTime)
        {
        }

        /// <summary>
        /// Each setter rewrites the whole config file immediately, so a change persists without any
        /// further call.
        /// </summary>
        public void SetControlType(ControlTypes controls)
        {
            _config.Controls = controls;
            _config.SaveChanges();
        }

        public void SetCameraSensitivity(float sensitivity)
        {
            _config.CameraSensitivity = sensitivity;
            _config.SaveChanges();
        }

        public float GetHorizontalMove(int pIndex = 0) => Input.GetAxis(HorizontalAxis);

        public float GetVerticalMove(int pIndex = 0) => Input.GetAxis(VerticalAxis);

        /// <summary>
        /// Raw value, without input smoothing, scaled by sensitivity: a full deflection of 1 with
        /// the default 0.75 gives 0.75.
        /// </summary>
        public float GetHorizontalCamera(int pIndex = 0) => Input.GetAxisRaw(CameraAxis) * _config.CameraSensitivity;
    }
}
