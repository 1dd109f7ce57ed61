/*
 * Draws a ship-locator marker on the IMGUI overlay while the local player is in orbit and has
 * either left the ship or is in zero-g. Draw bails out unless this is a Repaint event and every
 * config, camera and visibility gate passes. It then takes the ship point from Target and projects
 * it to the viewport. MarkerMath.Place turns that into a screen position, an on-screen flag and an
 * edge angle. The shared textures and label style are built lazily by EnsureAssets on the first
 * draw and reused after that.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Netcode;
using SimpleOrbit.Core;

namespace SimpleOrbit.Features;

internal static class ShipMarker
{
    private static readonly Color Amber = new Color(1f, 0.55f, 0.1f, 0.9f);
    private static readonly Color Shadow = new Color(0f, 0f, 0f, 0.6f);

    private static Texture2D _square;
    private static Texture2D _arrow;
    private static GUIStyle _style;

    /// <summary>
    /// Prefers the centre of the ship's inner room bounds and falls back to the elevator transform
    /// when no bounds are set.
    /// </summary>
    private static Vector3 Target(StartOfRound sor)
    {
        if (sor.shipInnerRoomBounds != null) return sor.shipInnerRoomBounds.bounds.center;
        return sor.elevatorTransform.position;
    }

    internal static void Draw()
    {
        // IMGUI calls OnGUI several times per frame for layout and input, so drawing only on
        // Repaint avoids stacking duplicate textures.
        if (Event.current == null || Event.current.type != EventType.Repaint) return; 
        if (!ModConfig.ShipMarker.Value) return;
        var sor = StartOfRound.Instance;
        var local = OrbitState.Local;
        if (sor == null || local == null || sor.elevatorTransform == null || local.gameplayCamera == null) return;
        if (!OrbitState.InOrbitVisual(sor)) return;

        var leftShip = OrbitDoor.PlayerOutside;
        var inspecting = ZeroG.Active;
        if (!leftShip && !inspecting) return;

        var point = Target(sor);
        var cam = local.gameplayCamera;
        var dist = Vector3.Distance(cam.transform.position, point);

        // Being in the elevator counts as inside only while the door state says the player has not
        // left the ship.
        var insideShip = local.isInHangarShipRoom || (local.isInElevator && !leftShip);
        if (!MarkerMath.Visible(true, inspecting, leftShip, insideShip, local.isPlayerDead,
            dist, ModConfig.ShipMarkerMinDistance.Value)) return;

        var viewport = cam.WorldToViewportPoint(point);
        var screenW = Screen.width;
        var screenH = Screen.height;
        // Sizes scale with screen height against a 1080-pixel reference with a floor of 0.6. At
        // 720 px the scale is 0.667, and at 600 px the raw value 0.556 is raised to 0.6.
        var uiScale = Mathf.Max(0.6f, screenH / 1080f);
        var marginPx = 48f * uiScale;

        MarkerMath.Place(viewport.x, viewport.y, viewport.z, screenW, screenH, marginPx,
            out var sx, out var sy, out var onScreen, out var angle);

        EnsureAssets();

        var size = 14f * uiScale;
        var oldMatrix = GUI.matrix;
        var oldColor = GUI.color;
        if (onScreen)
        {
            // Rotating the 1x1 white square by 45 degrees about its centre turns it into a
            // diamond. The shadow copy is 3 px larger, which leaves a 1.5 px dark rim on every
            // side.
            GUIUtility.RotateAroundPivot(45f, new Vector2(sx, sy));
            GUI.color = Shadow;
            GUI.DrawTexture(new Rect(sx - size * 0.5f - 1.5f, sy - size * 0.5f - 1.5f, size + 3f, size + 3f), _square);
            GUI.color = Amber;
            GUI.DrawTexture(new Rect(sx - size * 0.5f, sy - size * 0.5f, size, size), _square);
        }
        else
        {
            var bigSize = size * 1.6f;
            // The arrow texture points toward +x, so rotating it by Place's angle aims it at the
            // off-screen ship.
            GUIUtility.RotateAroundPivot(angle, new Vector2(sx, sy));
            GUI.color = Amber;
            GUI.DrawTexture(new Rect(sx - bigSize * 0.5f, sy - bigSize * 0.5f, bigSize, bigSize), _arrow);
        }
        // The rotation is undone before the label is drawn so the distance text stays upright.
        GUI.matrix = oldMatrix;

        var text = MarkerMath.Label(dist);
        _style.fontSize = Mathf.RoundToInt(15f * uiScale);
        var boxW = 140f * uiScale;
        var boxH = 22f * uiScale;
        var labelX = sx;
        var labelY = sy + size * 1.1f;
        // When the label would run past the bottom edge, it moves above the marker instead.
        if (labelY + boxH > screenH) labelY = sy - size * 1.1f - boxH;
        // Horizontal clamping keeps the whole label box on screen when the marker sits at a side
        // margin.
        var lx = Mathf.Clamp(labelX - boxW * 0.5f, 0f, screenW - boxW);

        GUI.color = Shadow;
        GUI.Label(new Rect(lx + 1.5f, labelY + 1.5f, boxW, boxH), text, _style);
        GUI.color = Amber;
        GUI.Label(new Rect(lx, labelY, boxW, boxH), text, _style);
        GUI.color = oldColor;
    }

    private static void EnsureAssets()
    {
        if (_square == null)
        {
            _square = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            _square.SetPixel(0, 0, Color.white);
            _square.Apply();
        }
        if (_arrow == null)
        {
            const int n = 32;
            _arrow = new Texture2D(n, n, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
            };
            var px = new Color[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // u runs left to right across the texture. v is the distance from the
                    // horizontal midline, scaled to 0..1. A pixel is filled when u > 0.15 and v <=
                    // (1-u)/0.85, which forms a triangle with its base at u=0.15 and its tip at
                    // u=1. At u=0.5, rows with v up to about 0.59 are filled.
                    var u = (x + 0.5f) / n;
                    var v = Mathf.Abs((y + 0.5f) / n - 0.5f) * 2f;
                    px[y * n + x] = (u > 0.15f && v <= (1f - u) / 0.85f) ? Color.white : Color.clear;
                }
            _arrow.SetPixels(px);
            _arrow.Apply();
        }
        _style ??= new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.UpperCenter,
            fontStyle = FontStyle.Bold,
            wordWrap = false,
            normal = { textColor = Color.white },
        };
    }
}
