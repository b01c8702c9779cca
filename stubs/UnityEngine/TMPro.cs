// Stand-in for TextMeshPro (TMPro) and the text core face info. Not the real text engine:
// text is measured with a fixed rule (a CJK glyph is the font size wide, any other 0.55 of it,
// 1.2 x size a line), and the mesh is one quad for each visible character.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public string familyName { get; set; }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft, Top, TopRight, Left, Center, Right, MidlineLeft, Midline, MidlineRight,
        BottomLeft, Bottom, BottomRight
    }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16 }

    public class TMP_FontAsset : UnityEngine.Object
    {
        private Func<char, bool> _covers = c => true;
        public UnityEngine.TextCore.FaceInfo faceInfo { get; set; }
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();

        internal static TMP_FontAsset Make(string name, string family, Func<char, bool> covers)
        {
            return new TMP_FontAsset { name = name, faceInfo = new UnityEngine.TextCore.FaceInfo { familyName = family }, _covers = covers };
        }

        /// <summary>A font made from an OS font covers every character.</summary>
        public static TMP_FontAsset CreateFontAsset(Font font) => Make(font.name, font.name, c => true);

        /// <summary>
        /// tryAddCharacter is ignored, and nested fallback tables are not searched, whereas
        /// TextMeshPro walks fallbacks recursively.
        /// </summary>
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            if (_covers(character)) return true;
            if (!searchFallbacks || fallbackFontAssetTable == null) return false;
            foreach (TMP_FontAsset f in fallbackFontAssetTable)
                if (f != null && f != this && f._covers(character)) return true;
            return false;
        }
    }

    public static class TMP_Settings
    {
        private static TMP_FontAsset _default;

        /// <summary>Covers Latin only.</summary>
        public static TMP_FontAsset defaultFontAsset => _default ?? (_default = TMP_FontAsset.Make("LiberationSans SDF", "Liberation Sans", c => c < 0x250));
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public bool isVisible;
        public int vertexIndex;
        public int materialReferenceIndex;
    }

    public struct TMP_MeshInfo
    {
        public Mesh mesh;
        public Vector3[] vertices;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = Array.Empty<TMP_CharacterInfo>();
        public TMP_MeshInfo[] meshInfo = Array.Empty<TMP_MeshInfo>();
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string _text = string.Empty;
        private Material _material;
        private Mesh _mesh;

        public string text { get => _text; set => _text = value ?? string.Empty; }
        public TMP_FontAsset font { get; set; } = TMP_Settings.defaultFontAsset;
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public float characterSpacing { get; set; }
        public FontStyles fontStyle { get; set; }
        public bool enableAutoSizing { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;
        public bool havePropertiesChanged { get; set; }
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();

        /// <summary>A per-text instance that keeps its keywords and values.</summary>
        public Material fontMaterial => _material ?? (_material = new Material { name = (font != null ? font.name : "TMP") + " (Instance)" });

        public static bool IsCjk(char c) =>
            (c >= 0x2E80 && c <= 0x9FFF) || (c >= 0xAC00 && c <= 0xD7AF) || (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFF00 && c <= 0xFFEF);

        private float CharWidth(char c) => (IsCjk(c) ? fontSize : fontSize * 0.55f) + characterSpacing * fontSize / 100f;

        public float preferredWidth
        {
            get
            {
                float best = 0f;
                // Lines break only at '\n'. enableWordWrapping, fontStyle, alignment and
                // enableAutoSizing do not change the measure.
                foreach (string line in _text.Split('\n'))
                {
                    float w = 0f;
                    foreach (char c in line) w += CharWidth(c);
                    best = Math.Max(best, w);
                }
                return best;
            }
        }

        public float preferredHeight => _text.Length == 0 ? 0f : _text.Split('\n').Length * 1.2f * fontSize;

        public void ForceMeshUpdate()
        {
            // Rich-text tags are not parsed, so a tag such as <b> is counted, measured and meshed
            // as ordinary characters even when richText is true.
            int count = _text.Length, visible = 0;
            var infos = new TMP_CharacterInfo[count];
            for (int i = 0; i < count; i++)
            {
                char c = _text[i];
                bool show = !char.IsWhiteSpace(c) && i < maxVisibleCharacters;
                infos[i] = new TMP_CharacterInfo { character = c, isVisible = show, vertexIndex = show ? visible * 4 : 0 };
                if (show) visible++;
            }
            var vertices = new Vector3[visible * 4];
            float x = -preferredWidth / 2f, y = 0f;
            for (int i = 0; i < count; i++)
            {
                char c = _text[i];
                if (c == '\n') { x = -preferredWidth / 2f; y -= 1.2f * fontSize; continue; }
                float w = CharWidth(c);
                if (infos[i].isVisible)
                {
                    int v = infos[i].vertexIndex;
                    vertices[v] = new Vector3(x, y - fontSize, 0f);
                    vertices[v + 1] = new Vector3(x, y, 0f);
                    vertices[v + 2] = new Vector3(x + w, y, 0f);
                    vertices[v + 3] = new Vector3(x + w, y - fontSize, 0f);
                }
                x += w;
            }
            if (_mesh == null) _mesh = new Mesh { name = "TMP Mesh" };
            _mesh.vertices = vertices;
            textInfo.characterCount = count;
            textInfo.characterInfo = infos;
            textInfo.meshInfo = new[] { new TMP_MeshInfo { mesh = _mesh, vertices = vertices } };
        }

        public void UpdateMeshPadding() { }
        /// <summary>
        /// Empty, unlike TextMeshPro, where this pushes edited vertices to the mesh; here edits to
        /// textInfo.meshInfo[0].vertices already reach the mesh, because ForceMeshUpdate gives both
        /// the same array.
        /// </summary>
        public void UpdateGeometry(Mesh mesh, int index) { }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        private string _text = string.Empty;
        public TMP_Text textComponent { get; set; }
        public RectTransform textViewport { get; set; }
        public LineType lineType { get; set; }
        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; } = new SubmitEvent();

        /// <summary>Shown in the text component; raises onValueChanged when it changes.</summary>
        public string text
        {
            get => _text;
            set
            {
                value = value ?? string.Empty;
                if (value == _text) return;
                _text = value;
                if (textComponent != null) textComponent.text = value;
                onValueChanged.Invoke(value);
            }
        }
    }
}
