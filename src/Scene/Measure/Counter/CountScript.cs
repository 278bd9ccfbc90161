/*
 * Per-marker component for a counter sphere that each frame pins the sphere to a stored local
 * position, rescales it against the surrounding box's world scale and turns its first child toward
 * the camera. SetColor only records a base colour. SetCollisionColor and UnsetCollisionColor start
 * a fade from the last settled colour toward a darkened or the base colour, and Update advances
 * it. All IVRInteractable callbacks are empty, so the sphere takes no part in controller or laser
 * interaction.
 */
using Diva.Volume;
using UnityEngine;

namespace Diva.Scene.Measure.Counter
{
    /// <summary>
    /// Count script component implementation.
    /// Handles the 3D sphere that represents the counter and its text always facing the user.
    /// </summary>
    public class CountScript : MonoBehaviour, IVRInteractable
    {
        // Count object (3D balls) scale
        private Vector3 sphere_scale = (0.015f) * Vector3.one;

        public MeshRenderer _mesh_renderer;

        public int _count_number = 0;
        public uint _label;
        public Count _count;
        public Collider _collider;
        public Transform _surrounding_box;
        public GameObject _renderer_go;
        public Vector3 _local_position;
        public BoxCollider _volume_box_collider;
        public Color _original_color;

        private float _color_timer;
        private bool _color_change;
        private Color _previous_color = Constants.DIVA_WHITE;
        private Color _new_color = Constants.DIVA_WHITE;
        private RenderResourceHandle _render_resource_handle_internal;

        private void Awake()
        {
            // Assigning a freshly built material gives this renderer its own instance from the
            // shader found by name, rather than the material shared through the prefab.
            _mesh_renderer.material = new Material(Shader.Find("Diva/Line"));
        }

        public void SetColor(Color color)
        {
            // Only the base colour is stored and no fade starts, so nothing changes on screen
            // until a collision call; the first fade then starts from Constants.DIVA_WHITE, the
            // initial _previous_color.
            _original_color = color;
        }

        public void SetCollisionColor()
        {
            _color_change = true;
            // Resetting the timer restarts the fade from _previous_color, which only updates when
            // a fade completes, so interrupting a fade snaps back to the last settled colour.
            _color_timer = 0.0f;
            // Subtracting half white lowers every channel by 0.5, alpha included, and components
            // may go negative, e.g. base (0.8, 0.2, 0.2, 1) gives (0.3, -0.3, -0.3, 0.5).
            _new_color = _original_color - 0.5f * Color.white;
        }

        public void UnsetCollisionColor()
        {
            _color_change = true;
            _color_timer = 0.0f;
            _new_color = _original_color;
        }

        void Update()
        {
            if (_color_change)
            {
                // The timer grows five units per second, so a fade lasts about 0.2 s; Color.Lerp
                // clamps t to 1, so any overshoot in the last frame lands exactly on _new_color.
                _color_timer += 5.0f * Time.deltaTime;
                _renderer_go.GetComponent<MeshRenderer>().material.SetColor(Constants.SHADER_ID_COLOR, Color.Lerp(_previous_color, _new_color, _color_timer));

                if (_color_timer >= 1.0f)
                {
                    _previous_color = _new_color;
                    _color_change = false;
                }
            }

            // Position, scale and rotation are rewritten every frame, overriding any other change
            // to this transform; the scale divides the fixed sphere size by the box's world scale
            // so the marker's apparent size does not follow the box.
            this.transform.localPosition = _local_position;

            // Scale of the game object depending on the scale of the surrounding box
            this.transform.localScale = new Vector3(sphere_scale.x / _surrounding_box.lossyScale.x,
                                                    sphere_scale.y / _surrounding_box.lossyScale.y,
                                                    sphere_scale.z / _surrounding_box.lossyScale.z);

            this.transform.localRotation = Quaternion.identity;
            // Requires at least one child and Globals._camera to be set; only the child (the
            // label) turns toward the viewer, since the root rotation was just reset.
            this.transform.GetChild(0).LookAt(Globals._camera.transform);
        }

        void IVRInteractable.OnControllerEnter(CollisionParameters collision_parameters) { }

        void IVRInteractable.OnControllerStay(CollisionParameters collision_parameters) { }

        void IVRInteractable.OnControllerExit(CollisionParameters collision_parameters) { }

        void IVRInteractable.TriggerDownAndCollision(CollisionParameters collision_parameters) { }

        void IVRInteractable.TriggerStayAndCollision(CollisionParameters collision_parameters) { }

        void IVRInteractable.TriggerUpAndCollision(CollisionParameters collision_parameters) { }

        void IVRInteractable.LaserEnter(CollisionParameters collision_parameters) { }

        void IVRInteractable.LaserStay(CollisionParameters collision_parameters) { }

        void IVRInteractable.LaserExit(CollisionParameters collision_parameters) { }

        void IVRInteractable.TriggerDownAndLaser(CollisionParameters collision_parameters) { }

        void IVRInteractable.TriggerStayAndLaser(CollisionParameters collision_parameters) { }

        void IVRInteractable.TriggerUpAndLaser(CollisionParameters collision_parameters) { }

        void IVRInteractable.OnLaserPointerMenuClicked(CollisionParameters collision_parameters) { }

        /// <summary>
        /// Plain wrapper over the private field with no extra logic.
        /// </summary>
        public RenderResourceHandle _render_resource_handle
        {
            get
            {
                return _render_resource_handle_internal;
            }
            set
            {
                _render_resource_handle_internal = value;
            }
        }
    } // End of CountScript class
} // End of Diva.Scene.Measure.Counter namespace
