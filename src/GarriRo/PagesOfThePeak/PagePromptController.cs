/*
 * Shows a "[F] Grab Page" label on its own screen-space overlay canvas. The label stays hidden
 * until SetVisible(true) and is rebuilt there if the canvas is gone. Until it succeeds, it tries
 * once a second to copy the font and material of a TMP_Text under GUIManager. It tries a fixed
 * list of field names through reflection first, then any child text that has a font. Font size
 * follows the config value whenever that value changes.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PagesOfThePeak
{
    // A self-contained manual prompt. This avoids disturbing PEAK's own interactable/UI
    // ownership; visibility is set from outside through SetVisible.
    internal sealed class PagePromptController : MonoBehaviour
    {
        Plugin plugin;
        GameObject root;
        TextMeshProUGUI text;
        bool wanted;
        bool peakFontApplied;
        float nextFontSearch;
        /// <summary>
        /// Starting at -1 makes the first Update always apply the configured size.
        /// </summary>
        float lastFontSize = -1f;

        public void Initialize(Plugin owner)
        {
            plugin = owner;
            BuildUI();
        }

        void BuildUI()
        {
            // Guard that lets SetVisible call this again without building a second canvas.
            if (root) return;
            root = new GameObject("POTP_PagePromptCanvas");
            root.transform.SetParent(transform, false);
            Canvas c = root.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // A sorting order of 250 draws this canvas above overlay canvases with a lower order.
            c.sortingOrder = 250;
            CanvasScaler scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Scales the UI relative to 1920x1080, weighting width and height equally.
            scaler.matchWidthOrHeight = 0.5f;
            root.AddComponent<GraphicRaycaster>();

            GameObject textObject = new GameObject("PagePrompt");
            textObject.transform.SetParent(root.transform, false);
            RectTransform rect = textObject.AddComponent<RectTransform>();
            // Anchors the label at the horizontal centre, 35% of the screen height from the
            // bottom.
            rect.anchorMin = new Vector2(0.5f, 0.35f);
            rect.anchorMax = new Vector2(0.5f, 0.35f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(900f, 90f);

            text = textObject.AddComponent<TextMeshProUGUI>();
            text.text = "[F] Grab Page";
            text.alignment = TextAlignmentOptions.Center;
            text.fontSize = plugin.PagePromptFontSize.Value;
            text.fontStyle = FontStyles.Bold;
            text.color = Color.white;
            // Not a raycast target, so the label never catches pointer input.
            text.raycastTarget = false;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            root.SetActive(false);
            TryCopyPeakFont();
        }

        TMP_Text FindPeakPromptText()
        {
            GUIManager g = GUIManager.instance;
            if (!g) return null;
            // Names are tried in order, and the first field holding a text with a font wins. Names
            // that do not exist on GUIManager are skipped.
            string[] fieldNames = {
                "interactPromptText", "promptText", "interactText", "interactNameText", "secondaryInteractPromptText"
            };
            foreach (string fieldName in fieldNames)
            {
                try
                {
                    var field = HarmonyLib.AccessTools.Field(typeof(GUIManager), fieldName);
                    if (field == null) continue;
                    TMP_Text candidate = field.GetValue(g) as TMP_Text;
                    if (candidate && candidate.font) return candidate;
                }
                catch { }
            }
            // Fallback: the first child TMP_Text with a font, including inactive ones.
            return g.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => t && t.font);
        }

        void TryCopyPeakFont()
        {
            // After one successful copy the font is never searched for again.
            if (!text || peakFontApplied) return;
            TMP_Text source = FindPeakPromptText();
            if (!source) return;
            text.font = source.font;
            peakFontApplied = true;
            // The material is copied only when the source has one; otherwise the label keeps its
            // default material.
            if (source.fontSharedMaterial) text.fontSharedMaterial = source.fontSharedMaterial;
            plugin.Trace("Page interaction prompt is using PEAK TMP font: " + source.font.name);
        }

        public void SetVisible(bool value)
        {
            wanted = value;
            if (!root) BuildUI();
            // SetActive is called only when the state actually changes.
            if (root && root.activeSelf != wanted) root.SetActive(wanted);
        }

        void Update()
        {
            if (!root) return;
            if (Time.unscaledTime >= nextFontSearch)
            {
                nextFontSearch = Time.unscaledTime + 1f;
                TryCopyPeakFont();
            }
            if (text)
            {
                float desired = plugin.PagePromptFontSize.Value;
                // Writes the size only when the config value moves by more than 0.01, so TMP does
                // not rebuild the label every frame.
                if (Mathf.Abs(desired - lastFontSize) > 0.01f)
                {
                    lastFontSize = desired;
                    text.fontSize = desired;
                }
            }
        }

        void OnDestroy() { Dispose(); }
        public void Dispose()
        {
            // OnDestroy also calls Dispose. Clearing root makes Update stop doing anything.
            if (root) Destroy(root);
            root = null;
            text = null;
        }
    }
}
