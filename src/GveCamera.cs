using System;
using Mk.Common.ThreeD;
using UnityEngine;

// GveCamera - the track camera: owns the UnityCamera and places it each frame from the current
// camera, or from a blend towards it. It looks down at the map from above and behind (towards +z).
public class GveCamera
{
    private const float PitchDegrees = 50f;
    private const float NearDistance = 20f;
    private const float FarDistance = 75f;
    private const float FieldOfView = 60f;
    private const float MapHalfSize = 80f;
    // One pan unit is 480 of the 1280 pixels of screen width (GveGame.ScaleMouseToPanDelta), so a
    // pan across the screen moves about the visible width.
    private const float PanUnitScreenFraction = 0.375f;

    public readonly Camera UnityCamera;
    private GveCam current;
    private Vector3 blendFromLookAt;
    private float blendFromDistance;
    private double tBlendStart;
    private float blendSeconds;
    private MkEase.EaseStyle blendStyle;
    private Vector3 viewLookAt;
    private float viewDistance;

    /// <summary>
    /// Creates the UnityCamera with an automatic pinch-zoom camera looking at lookAt.
    /// </summary>
    public GveCamera(Vector3 lookAt)
    {
        UnityCamera = new GameObject("TrackCamera").AddComponent<Camera>();
        UnityCamera.fieldOfView = FieldOfView;
        CutToCamera(new GveCameraPinchZoom(lookAt, false));
        UpdateAllCameras();
    }

    public GveCam GetCurrentCamera()
    {
        return current;
    }

    public void CutToCamera(GveCam cam)
    {
        current = cam;
        blendSeconds = 0;
    }

    /// <summary>
    /// Eases from the view shown now to cam over the seconds of frame time.
    /// </summary>
    public void BlendToCamera(GveCam cam, float seconds, MkEase.EaseStyle style)
    {
        blendFromLookAt = viewLookAt;
        blendFromDistance = viewDistance;
        tBlendStart = Time.timeAsDouble;
        blendSeconds = seconds;
        blendStyle = style;
        current = cam;
    }

    public void UpdateAllCameras()
    {
        viewLookAt = current.LookAt;
        viewDistance = current.CameraTargetRange;
        if (blendSeconds > 0) {
            float e = MkEase.Ease((float)((Time.timeAsDouble - tBlendStart) / blendSeconds), blendStyle);
            viewLookAt = Vector3.Lerp(blendFromLookAt, viewLookAt, e);
            viewDistance = Mathf.Lerp(blendFromDistance, viewDistance, e);
            if (e >= 1) {
                blendSeconds = 0;
            }
        }
        float pitch = PitchDegrees * Mathf.Deg2Rad;
        UnityCamera.transform.position = viewLookAt + new Vector3(0, (float)Math.Sin(pitch), -(float)Math.Cos(pitch)) * viewDistance;
        UnityCamera.transform.LookAt(viewLookAt);
    }

    public abstract class GveCam
    {
        public Vector3 LookAt { get; protected set; }

        /// <summary>
        /// Distance in metres from the camera to the point it looks at.
        /// </summary>
        public abstract float CameraTargetRange { get; }

        /// <summary>
        /// Height in metres of the view at the point looked at.
        /// </summary>
        public float VerticalFOVMeters => 2 * CameraTargetRange * (float)Math.Tan(FieldOfView * 0.5f * Mathf.Deg2Rad);
    }

    public class GveCameraGroupOrbit
    {
    }

    /// <summary>
    /// Looks at a point from a distance set by the master zoom shared by all pinch-zoom cameras:
    /// 0 is closest, 1 farthest. A manual one is moved by the player's pan.
    /// </summary>
    public class GveCameraPinchZoom : GveCam
    {
        private static float masterZoom = 1f;

        public bool IsManual { get; }

        public GveCameraPinchZoom(Vector3 lookAt, bool isManual)
        {
            IsManual = isManual;
            SetLookAtPosition(lookAt);
        }

        public override float CameraTargetRange => Mathf.Lerp(NearDistance, FarDistance, masterZoom);

        public static void SetMasterZoom(float zoom)
        {
            masterZoom = Mathf.Clamp01(zoom);
        }

        public static void AdjustMasterZoom(float delta)
        {
            SetMasterZoom(masterZoom + delta);
        }

        public static float GetCurrentZoom()
        {
            return masterZoom;
        }

        public GveCameraPinchZoom CloneManualCamera()
        {
            return new GveCameraPinchZoom(LookAt, true);
        }

        /// <summary>
        /// Looks at the point, its x and z clamped to the map; true when clamped.
        /// </summary>
        public bool SetLookAtPosition(Vector3 lookAt)
        {
            Vector3 clamped = new Vector3(Mathf.Clamp(lookAt.x, -MapHalfSize, MapHalfSize), lookAt.y, Mathf.Clamp(lookAt.z, -MapHalfSize, MapHalfSize));
            LookAt = clamped;
            return clamped.x != lookAt.x || clamped.z != lookAt.z;
        }

        /// <summary>
        /// Moves the map with the pointer by delta pan units (screen x to world x, screen y to world
        /// z); true when the pan hit the map's edge and was clamped.
        /// </summary>
        public bool AdjustPan(Vector2 delta)
        {
            float visibleWidth = VerticalFOVMeters * Screen.width / Screen.height;
            float scale = visibleWidth * PanUnitScreenFraction;
            return SetLookAtPosition(LookAt - new Vector3(delta.x, 0, delta.y) * scale);
        }
    }
}
