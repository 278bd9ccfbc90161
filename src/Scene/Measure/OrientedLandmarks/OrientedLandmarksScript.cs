/*
 * Per-landmark component that fades the marker's colour on all child renderers except those named
 * "Text", keeps the marker's size fixed against the surrounding box's world scale, resets its own
 * local rotation and turns _text toward the camera. When the marker sits under a parent chain
 * carrying the box's scale, as under OrientedLandmarksInstance's root, a box world scale of 0.5
 * gives a local scale of 0.03 and a world size of 0.015. Here SetColor itself starts a fade, and
 * the local position is left as the instance placed it. All IVRInteractable callbacks are empty.
 */
using Diva.Volume;
using UnityEngine;

namespace Diva.Scene.Measure.OrientedLandmarks
{
    /// <summary>
    /// Landmarks script component implementation.
    /// Handles the 3D sphere that represents the landmark and its text always facing the user.
    /// </summary>
    public class OrientedLandmarksScript : MonoBehaviour, IVRInteractable
    {
        // Oriented landmarks object (3D balls) scale
        private Vector3 sphere_scale = (0.015f) * Vector3.one;

        public MeshRenderer _sphere_mesh_renderer;
        public MeshRenderer _capsule_mesh_renderer;

        public int _oriented_landmarks_number = 0;
        public OrientedLandmarks _oriented_landmarks;
        public Collider _collider;
        public Transform _surrounding_box;
        public GameObject _renderer_go;
        public Vector3 _local_position;
        public Quaternion _local_rotation;
        public BoxCollider _volume_box_collider;
        public Color _original_color;
        public Transform _text;

        private float _color_timer;
        private bool _color_change;
        /// <summary>
        /// Starting from LABEL_COLORS[1], the colour the instance assigns, means the initial
        /// SetColor fade is invisible.
        /// </summary>
        private Color _previous_color = Constants.LABEL_COLORS[1];
        private Color _new_color = Constants.LABEL_COLORS[1];
        private RenderResourceHandle _render_resource_handle_internal;

        private void Awake()
        {
            _sphere_mesh_renderer.material = new Material(Shader.Find("Diva/Line"));
            // The capsule receives the very same material object as the sphere.
            _capsule_mesh_renderer.material = _sphere_mesh_renderer.material;
        }

        /// <summary>
        /// This sets the colour that the collision colours derive from, and fades the marker to it.
        /// </summary>
        public void SetColor(Color color)
        {
            // The colour is stored as the base for collision colours and a fade toward it starts
            // at once.
            _original_color = color;
            _color_change = true;
            _color_timer = 0.0f;
            _new_color = color;
        }

        public void SetCollisionColor()
        {
            _color_change = true;
            _color_timer = 0.0f;
            // Half white is subtracted from all four channels, alpha included, so base (0.8, 0.2,
            // 0.2, 1) becomes (0.3, -0.3, -0.3, 0.5).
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
                // About 0.2 s per fade; Color.Lerp clamps the timer, so overshoot lands exactly on
                // _new_color.
                _color_timer += 5.0f * Time.deltaTime;
                // Child renderers are looked up again on every frame of a fade rather than cached.
                MeshRenderer[] mesh_renderers = _renderer_go.GetComponentsInChildren<MeshRenderer>();
                for (int i = 0; i < mesh_renderers.Length; ++i)
                {
                    // Renderers named "Text" are skipped so the number label keeps its own colour.
                    if (mesh_renderers[i].name != "Text")
                    {
                        mesh_renderers[i].material.SetColor(Constants.SHADER_ID_COLOR, Color.Lerp(_previous_color, _new_color, _color_timer));
                    }
                }

                // _previous_color advances only when a fade completes, so a fade restarted midway
                // starts again from the last settled colour.
                if (_color_timer >= 1.0f)
                {
                    _previous_color = _new_color;
                    _color_change = false;
                }
            }

            // Scale of the game object depending on the scale of the surrounding box
            this.transform.localScale = new Vector3(sphere_scale.x / _surrounding_box.lossyScale.x,
                                                    sphere_scale.y / _surrounding_box.lossyScale.y,
                                                    sphere_scale.z / _surrounding_box.lossyScale.z);

            // Only this object's local rotation is reset; the child orientation set by the
            // instance is kept.
            this.transform.localRotation = Quaternion.identity;
            // _text must be assigned on the prefab and Globals._camera must be set, or this throws
            // every frame.
            _text.LookAt(Globals._camera.transform);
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
    } // End of OrientedLandmarksScript class
} // End of Diva.Scene.Measure.OrientedLandmarks namespace
