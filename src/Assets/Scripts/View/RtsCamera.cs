namespace FluxWar.View
{
    using System;
    using FluxWar.Sim;
    using UnityEngine;
    using UnityEngine.InputSystem;

    /// <summary>A yaw/pitch orbit around a ground point, rendering-only and outside the sim
    /// contract: middle-drag pans, wheel zooms, edges and arrows pan, Q/E rotate.</summary>
    public sealed class RtsCamera : MonoBehaviour
    {
        public Camera Cam;
        public Vector3 Target;             // ground point the orbit revolves around
        public float Dist = 80f;           // how far the camera sits from it
        public float Yaw = -90f;
        public float Pitch = 54f;
        public bool EdgePan = true;
        public Func<bool> PointerOverUi = () => false;   // hovering the sidebar mustn't pan
        FluxWar.Sim.Terrain terrain;
        Vector2? drag;                     // last middle-drag position

        public void Init(Camera cam, FluxWar.Sim.Terrain t)
        {
            Cam = cam; terrain = t;
            Cam.fieldOfView = 45f;
            Cam.nearClipPlane = .5f;
            Cam.farClipPlane = 900f;
        }

        public void LookAt(float x, float z) => Target = new Vector3(x, Target.y, z);

        void Pan(float right, float down)
        {
            // screen-aligned on the ground plane
            var r = Cam.transform.right; r.y = 0; r.Normalize();
            var fw = Cam.transform.forward; fw.y = 0; fw.Normalize();
            Target += right * r - down * fw;
        }

        void Update()
        {
            if (Cam == null) return;
            // Unscaled time keeps the camera responsive while the game's time scale is slowed or
            // zero.
            float dt = Time.unscaledDeltaTime;
            var keyboard = Keyboard.current;
            var mouse = Mouse.current;
            // Pan speed grows with distance, so on-screen speed stays about the same. At Dist 80
            // that is 88 units per second.
            float pan = Dist * 1.1f * dt;
            float sx = 0, sy = 0;
            if (keyboard != null)
            {
                if (keyboard.leftArrowKey.isPressed) sx -= 1;
                if (keyboard.rightArrowKey.isPressed) sx += 1;
                if (keyboard.upArrowKey.isPressed) sy -= 1;
                if (keyboard.downArrowKey.isPressed) sy += 1;
                if (keyboard.qKey.isPressed) Yaw += 92f * dt;
                if (keyboard.eKey.isPressed) Yaw -= 92f * dt;
            }
            if (mouse != null)
            {
                var m = mouse.position.ReadValue();
                if (mouse.middleButton.wasPressedThisFrame) drag = m;
                if (mouse.middleButton.wasReleasedThisFrame) drag = null;
                if (drag != null)
                {
                    float scale = Dist / 600f;       // a drag over ~600 pixels crosses the view
                    var d = m - drag.Value;
                    // Signs make the ground follow the cursor, like grabbing the map.
                    Pan(-d.x * scale, d.y * scale);
                    // Re-anchoring each frame makes every pan step use only this frame's pixel
                    // delta.
                    drag = m;
                }
                else if (EdgePan && Application.isFocused && !PointerOverUi())
                {
                    // A pointer outside the window reports coordinates out of range and must not
                    // edge-pan.
                    if (m.x >= 0 && m.y >= 0 && m.x <= Screen.width && m.y <= Screen.height)
                    {
                        if (m.x < 6) sx -= 1;
                        if (m.x > Screen.width - 6) sx += 1;
                        if (m.y > Screen.height - 6) sy -= 1;
                        if (m.y < 6) sy += 1;
                    }
                }
                var wheel = mouse.scroll.ReadValue().y;
                // the new Input System reports whatever unit the device's driver chose: normally
                // click notches of 120 (5 notches zoom 0.87^5 ≈ 0.5), but some touchpad drivers
                // send small values, which are scaled down by a smaller divisor instead
                if (wheel != 0 && !PointerOverUi())
                {
                    float notches = Mathf.Abs(wheel) >= 50 ? wheel / 120f : wheel / 4f;
                    Dist = Mathf.Clamp(Dist * Mathf.Pow(0.87f, notches), 25f, 220f);
                }
            }
            Pan(sx * pan, sy * pan);
            // Clamping after every pan source keeps the orbit point on the map whatever moved it.
            Target.x = Mathf.Clamp(Target.x, -125f, 125f);
            Target.z = Mathf.Clamp(Target.z, -125f, 125f);
            // ease the orbit point to the ground under it; sea is waterline level, not below it
            float gy = terrain.HeightAt(Fix.F(Target.x), Fix.F(Target.z)).ToFloat();
            // Exponential ease toward the ground height. At 60 fps, dt*6 = 0.1 closes 10% of the
            // gap per frame. The Min keeps a frame longer than 1/6 s from overshooting.
            Target.y += (Mathf.Max(gy, 0f) - Target.y) * Mathf.Min(1f, dt * 6f);
            var rot = Quaternion.Euler(Pitch, Yaw + 180f, 0f);
            // The camera sits Dist back along its own view direction, so it always looks straight
            // at Target.
            Cam.transform.position = Target - rot * Vector3.forward * Dist;
            Cam.transform.rotation = rot;
        }
    }
}
