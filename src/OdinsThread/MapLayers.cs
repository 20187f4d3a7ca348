/*
 * Lays the recorded thread over both of the game's maps and runs the button that cuts it. Each
 * frame Update checks Minimap.instance, and when that object changes or a layer has been
 * destroyed, Build replaces both TrailGraphic layers, one stretched over the small map image and
 * one over the large one. Each layer is then switched on or off from the settings and from Trail's
 * hidden flag. The cut button is created once the game's message font exists. OnCut and Update
 * share two timestamps that arm a confirmation on the first click, clear the trail on a second
 * click inside the window, and then reset the label.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace OdinsThread
{
    /// <summary>
    /// Lays a thread layer over the minimap and another over the big map, and puts them back whenever a new minimap appears. The minimap and the big map are children of different roots, so each has its own copy, carrying the same points. Also owns the "Cut the thread" button on the big map.
    /// </summary>
    internal sealed class MapLayers : MonoBehaviour
    {
        /// <summary>
        /// Used twice: as the time allowed for the confirming click, and as how long "Thread cut."
        /// stays before the label goes back.
        /// </summary>
        const float ConfirmSeconds = 3f;
        const string CutLabel = "Cut the thread";
        const string ConfirmLabel = "Cut it? Click again.";
        const string DoneLabel = "Thread cut.";

        Minimap _map;
        TrailGraphic _small;
        TrailGraphic _large;

        GameObject _button;
        TMP_Text _buttonText;
        /// <summary>
        /// A value of -1 means nothing is pending. Both timestamps use unscaled time, so a changed
        /// game time scale neither stretches nor freezes them.
        /// </summary>
        float _confirmUntil = -1f;
        float _labelResetAt = -1f;

        void Update()
        {
            var map = Minimap.instance;
            if (map == null) return;

            // A destroyed layer compares equal to null in Unity, so losing a layer along with its
            // parent map also triggers a rebuild.
            if (map != _map || _small == null || _large == null) Build(map);

            var shown = Plugin.Enabled.Value && Trail.Instance != null && !Trail.Instance.Hidden;
            SetActive(_small, shown && Plugin.OnMinimap.Value);
            SetActive(_large, shown && Plugin.OnMap.Value);

            // EnsureButton returns early while the message font or the big map root is missing, so
            // this retries every frame until they exist.
            if (_button == null) EnsureButton(map);
            if (_button != null)
            {
                // The button follows Enabled and OnMap but not the hidden toggle, so the thread
                // can still be cut while it is hidden.
                var onMap = Plugin.Enabled.Value && Plugin.OnMap.Value;
                if (_button.activeSelf != onMap) _button.SetActive(onMap);

                // For example, a first click at t=10 sets both timestamps to 13. At t>=13 the
                // label reverts and the pending confirmation is dropped.
                if (_labelResetAt > 0f && Time.unscaledTime >= _labelResetAt)
                {
                    _labelResetAt = -1f;
                    _confirmUntil = -1f;
                    _buttonText.text = CutLabel;
                }
            }
        }

        void Build(Minimap map)
        {
            _map = map;
            if (_small != null) Destroy(_small.gameObject);
            if (_large != null) Destroy(_large.gameObject);

            _small = Create(map.m_mapImageSmall, false);
            _large = Create(map.m_mapImageLarge, true);
            Plugin.Log.LogInfo("Thread laid over the minimap and the big map.");
        }

        static TrailGraphic Create(RawImage mapImage, bool large)
        {
            // Zero offsets with full-stretch anchors make the layer exactly cover the map image.
            // With the pivot at zero, its local rect runs from (0,0) at the image's bottom-left
            // corner.
            var go = new GameObject(large ? "OdinsThread_Large" : "OdinsThread_Small", typeof(RectTransform));
            go.transform.SetParent(mapImage.transform, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = Vector2.zero;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            var layer = go.AddComponent<TrailGraphic>();
            layer.MapImage = mapImage;
            layer.Large = large;
            return layer;
        }

        static void SetActive(TrailGraphic layer, bool on)
        {
            // Checks activeSelf first, so SetActive is called only when the state really changes
            // rather than every frame.
            if (layer != null && layer.gameObject.activeSelf != on) layer.gameObject.SetActive(on);
        }

        void EnsureButton(Minimap map)
        {
            // Borrows the font and material of the game's centre message text, so the label
            // matches the game's own text.
            var font = MessageHud.instance != null ? MessageHud.instance.m_messageCenterText : null;
            if (font == null || font.font == null || map.m_largeRoot == null) return;

            _button = new GameObject("OdinsThread_Cut", typeof(RectTransform));
            _button.transform.SetParent(map.m_largeRoot.transform, false);

            var rt = (RectTransform)_button.transform;
            // Pinned to the big map's top-left corner, 24 units right and 24 down, and sized 240
            // by 40.
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(24f, -24f);
            rt.sizeDelta = new Vector2(240f, 40f);

            var background = _button.AddComponent<Image>();
            background.color = new Color(0f, 0f, 0f, 0.55f);

            var button = _button.AddComponent<Button>();
            button.targetGraphic = background;
            button.onClick.AddListener(OnCut);

            var label = new GameObject("Label", typeof(RectTransform));
            label.transform.SetParent(_button.transform, false);
            var lrt = (RectTransform)label.transform;
            lrt.anchorMin = Vector2.zero;
            lrt.anchorMax = Vector2.one;
            lrt.offsetMin = lrt.offsetMax = Vector2.zero;

            _buttonText = label.AddComponent<TextMeshProUGUI>();
            _buttonText.font = font.font;
            _buttonText.fontSharedMaterial = font.fontSharedMaterial;
            _buttonText.fontSize = 20f;
            _buttonText.alignment = TextAlignmentOptions.Center;
            _buttonText.color = new Color(1f, 0.86f, 0.62f);
            // The label ignores raycasts, so clicks reach the background Image, which is the
            // button's target graphic.
            _buttonText.raycastTarget = false;
            _buttonText.text = CutLabel;
        }

        void OnCut()
        {
            if (Trail.Instance == null) return;

            // This is a second click inside the window: clear the trail, then show the done label
            // for ConfirmSeconds.
            if (_confirmUntil > 0f && Time.unscaledTime <= _confirmUntil)
            {
                Trail.Instance.Clear();
                _buttonText.text = DoneLabel;
                _confirmUntil = -1f;
                _labelResetAt = Time.unscaledTime + ConfirmSeconds;
                return;
            }

            // A first click, or a click after the window ran out, only arms the confirmation.
            _confirmUntil = Time.unscaledTime + ConfirmSeconds;
            _labelResetAt = _confirmUntil;
            _buttonText.text = ConfirmLabel;
        }

        void OnDestroy()
        {
            if (_small != null) Destroy(_small.gameObject);
            if (_large != null) Destroy(_large.gameObject);
            // The layers and the button are parented under the game's map objects, not under this
            // component, so they have to be destroyed here by hand.
            if (_button != null) Destroy(_button);
        }
    }
}
